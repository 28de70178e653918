-- Stand-in data: hotels of two cities (10 Palma, 20 London) whose HotelBeds codes are the supplier
-- stand-in's (stubs/HotelbedsApi/inventory.xml), where London's lie in two destinations. 103 maps two codes, with stray commas; 104 has none.
INSERT INTO HotelInfo VALUES (101, 10, '1001', 'Miramar Palma', '4', '39.5696', '2.6502', 'Air conditioning,Minibar', 'Pool,Spa');
INSERT INTO HotelInfo VALUES (102, 10, ' 1002 ', 'Hostal Sol', '2', '39.5712', '2.6474', 'Fan', 'Terrace');
INSERT INTO HotelInfo VALUES (103, 10, ',1003,1004,', 'Palma Bay Apartments', '3.5', '39.5510', '2.6237', 'Kitchenette', 'Beach access');
INSERT INTO HotelInfo VALUES (104, 10, NULL, 'Casa Vella', '3', '39.5680', '2.6490', NULL, NULL);
INSERT INTO HotelInfo VALUES (201, 20, '2001', 'Kensington Court', '4', '51.4988', '-0.1925', 'Tea maker', 'Gym');
INSERT INTO HotelInfo VALUES (202, 20, '2002', 'Thames View Inn', '3', '51.5072', '-0.0877', 'Desk', 'Bar');
