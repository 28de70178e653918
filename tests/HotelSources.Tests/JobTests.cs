/*
 * Runs each job once through Hotelbeds: a search by hotel codes, a search of a whole city, then
 * Price, CheckRates, Book and Cancel. The later jobs chain together under one trace id:
 * SearchAndPrice yields room types, a chosen RoomTypeCode feeds CheckRatesRQ or BookRQ, and a
 * booking's SupplierRef feeds the cancel.
 */
using System.Linq;
using Core;
using HotelBookingEngine;
using Xunit;
using static HotelSources.Tests.Supplier;

namespace HotelSources.Tests
{
    /// <summary>One test a job, through Hotelbeds as the booking engine calls it.</summary>
    public class JobTests
    {
        public JobTests()
        {
            Start();
        }

        [Fact]
        public void SearchByHotelCodesConvertsEachHotelFromItsOwnCurrency()
        {
            HotelSearchRS response = NewSearchRS();
            IHotel hotel = new Hotelbeds();

            // The codes "1001,,1003," hold empty entries, yet only 1001 and 1003 come back, in the
            // order given.
            hotel.Search(SearchRQ(NewTraceId(), "GBP", "1001,,1003,"), ref response);

            Assert.Equal(new[] { "101|1001", "103|1003" }, response.HotelStays.Select(s => s.BasicPropertyInfo.HotelCode));
            // 3 nights x 2 adults: EUR 240.00 at 0.85, then GBP 210.00 as it is.
            Assert.Equal(new[] { 204.00m, 210.00m }, response.HotelStays.Select(s => s.TotalAmount));
            Assert.Equal("Miramar Palma", response.HotelStays[0].BasicPropertyInfo.HotelName);
            // Free cancellation is expected to run until eight days before check-in, written as
            // day/month/year.
            Assert.Equal("Free CXL until " + CheckIn.AddDays(-8).ToString("dd/MM/yyyy"), response.HotelStays[0].BasicPropertyInfo.CnxPolicy);
            // The filter is expected to hold the found hotels' meals and ratings as comma-joined
            // text.
            Assert.Equal("ROOM ONLY", response.Filter.Meals);
            Assert.Equal("4,3.5", response.Filter.HotelRating);
        }

        [Fact]
        public void SearchOfAWholeCityTakesTheCityHotelCodesFromStaticData()
        {
            HotelSearchRS response = NewSearchRS();

            new Hotelbeds().Search(SearchRQ(NewTraceId(), "EUR", null), ref response);

            // 1001, 1002, 1003 and 1004 from HotelInfo; the supplier has no 1004; 1003 is priced in GBP.
            Assert.Equal(new[] { "101|1001", "102|1002", "103|1003" }, response.HotelStays.Select(s => s.BasicPropertyInfo.HotelCode));
            // Against the GBP 210.00 that the first test expects for 1003, the 245.70 here means a
            // rate of 1.17 into EUR, while 1001 and 1002 keep their EUR prices.
            Assert.Equal(new[] { 240.00m, 150.00m, 245.70m }, response.HotelStays.Select(s => s.TotalAmount));
            // Index 1 is 1002, which offers no free cancellation.
            Assert.Equal("Non Refundable", response.HotelStays[1].BasicPropertyInfo.CnxPolicy);
        }

        [Fact]
        public void PriceListsTheRoomTypesOfTheSearchedHotel()
        {
            HotelRoomRS rooms = SearchAndPrice(NewTraceId());

            Assert.Equal("1001", rooms.HotelCode);
            Assert.Equal("Miramar Palma", rooms.HotelName);
            Assert.Equal(new[] { "DOUBLE STANDARD ROOM ONLY 240.00", "DOUBLE STANDARD BED AND BREAKFAST 312.00", "SUITE HALF BOARD 570.00" },
                rooms.RoomTypes.Select(r => r.RoomType + " " + r.BoardBasis + " " + r.TotalPrice));
            Assert.All(rooms.RoomTypes, r => Assert.Contains("|1|", r.RoomTypeCode));
            Assert.Equal("CheckRates", rooms.RoomTypes[1].Status);
        }

        [Fact]
        public void CheckRatesRechecksTheChosenRoomType()
        {
            string traceId = NewTraceId();
            // Index 1 is the breakfast room at 312.00, and CheckRates must confirm that same total
            // with a single penalty covering the whole amount.
            RoomsType chosen = SearchAndPrice(traceId).RoomTypes[1];

            CheckRatesRS result = Common.Deserialize<CheckRatesRS>(new Hotelbeds().CheckRates(CheckRatesRQ(traceId, chosen.RoomTypeCode)));

            Assert.Equal("Success", result.Status);
            Assert.Equal(312.00m, decimal.Parse(result.TotalAmount));
            Assert.Equal(312.00m, result.CancelPolicies.CancelPenalties.Single().AmountPercent.Amount);
        }

        [Fact]
        public void BookConfirmsTheChosenRoomType()
        {
            string traceId = NewTraceId();
            RoomsType chosen = SearchAndPrice(traceId).RoomTypes[0];

            HotelBookRS result = Common.Deserialize<HotelBookRS>(new Hotelbeds().Book(BookRQ(traceId, chosen.RoomTypeCode)));

            Assert.Equal("Success", result.Status);
            Assert.StartsWith("102-", result.SupplierRef);
            // The hotel's notes are expected to be joined into one string, each ending in "<br/>".
            Assert.Equal("Check-in from 14:00. City tax paid at the hotel.<br/>", result.ImportantInfo);
        }

        [Fact]
        public void CancelCancelsABooking()
        {
            string traceId = NewTraceId();
            HotelBookRS booking = Common.Deserialize<HotelBookRS>(new Hotelbeds().Book(BookRQ(traceId, SearchAndPrice(traceId).RoomTypes[0].RoomTypeCode)));

            // The cancel reuses the booking's SupplierRef, and its reply must give that same
            // reference back as CancelId.
            HotelCancelRQRS result = Common.Deserialize<HotelCancelRQRS>(new Hotelbeds().CancelBookingRQRS(
                new HotelCancelRQRS { TraceId = traceId, AgentSupplierMapping = Mapping(), FileBookingId = "FB-" + traceId, SupplierRef = booking.SupplierRef }));

            Assert.Equal("Confirmed", result.CancelStatus);
            Assert.Equal(booking.SupplierRef, result.CancelId);
        }
    }
}
