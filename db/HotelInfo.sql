-- HotelInfo: the back end's static data, one row a hotel. HotelBeds holds the hotel's supplier
-- codes, comma-separated (NULL when the supplier doesn't sell it). Accepted by SQL Server and SQLite.
CREATE TABLE HotelInfo (
    GTHotelId INT NOT NULL PRIMARY KEY,
    GTCityId INT NOT NULL,
    HotelBeds NVARCHAR(400) NULL,
    HotelName NVARCHAR(200) NOT NULL,
    StarRating NVARCHAR(10) NULL,
    Latitude NVARCHAR(20) NULL,
    Longitude NVARCHAR(20) NULL,
    RoomAmenities NVARCHAR(1000) NULL,
    Facilities NVARCHAR(1000) NULL
);
