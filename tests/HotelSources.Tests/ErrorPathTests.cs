/*
 * Drives Hotelbeds through its failure paths and the rules the jobs need: credentials that are
 * missing or refused, a meal type applied to an earlier search, Price and a multi-city search
 * after a CheckRates, two agents searching at once, and a cancel of an unknown reference. Each
 * test works under a new trace id, and where logging is checked it reads the lines written under
 * that id.
 */
using System.Linq;
using System.Threading.Tasks;
using Core;
using HotelBookingEngine;
using Xunit;
using static HotelSources.Tests.Supplier;

namespace HotelSources.Tests
{
    /// <summary>The rules and failure paths that the jobs rest on.</summary>
    public class ErrorPathTests
    {
        public ErrorPathTests()
        {
            // xUnit builds a new instance for each test, so Start runs before every test in this
            // class.
            Start();
        }

        [Fact]
        public void AnAgentWithoutHotelbedsCredentialsGetsNothingAndIsLogged()
        {
            string traceId = NewTraceId();
            HotelSearchRQ request = SearchRQ(traceId, "EUR", "1001");
            // The mapping names "OTHER" next to the secret, which the test expects to leave the
            // agent with no Hotelbeds credentials: Search must add no stays, Price must return an
            // empty string, and the log must hold "Credentials Not Found".
            request.AgentSupplierMapping = Mapping(Secret, "OTHER");
            HotelSearchRS response = NewSearchRS();

            new Hotelbeds().Search(request, ref response);

            Assert.Empty(response.HotelStays);
            Assert.Equal("", new Hotelbeds().Price(request, "101|1001"));
            Assert.Contains(Log(traceId), l => l.Contains("Credentials Not Found"));
        }

        [Fact]
        public void AWrongSecretIsRefusedBySupplierAndLogged()
        {
            string traceId = NewTraceId();
            HotelSearchRQ request = SearchRQ(traceId, "EUR", "1001");
            // The log must hold both the code's own failure text and the supplier's
            // "Authentication failed" reply.
            request.AgentSupplierMapping = Mapping("wrong-secret");
            HotelSearchRS response = NewSearchRS();

            new Hotelbeds().Search(request, ref response);

            Assert.Empty(response.HotelStays);
            Assert.Contains(Log(traceId), l => l.Contains("supplier interation failed") && l.Contains("Authentication failed"));
        }

        [Fact]
        public void AMealTypeFiltersTheCachedSearch()
        {
            string traceId = NewTraceId();
            HotelSearchRS all = NewSearchRS(), breakfast = NewSearchRS();
            new Hotelbeds().Search(SearchRQ(traceId, "EUR", "1002,1001"), ref all);

            // Both searches share one trace id, so the second one, which adds a meal type, works
            // on what the first one cached, as the test name says.
            new Hotelbeds().Search(SearchRQ(traceId, "EUR", "1002,1001", "BED & BREAKFAST"), ref breakfast);

            Assert.Equal(2, all.HotelStays.Count);
            // 1002 sells room only; 1001's breakfast rate is 3 nights x 2 adults x 52.00.
            HotelStay stay = Assert.Single(breakfast.HotelStays);
            // The filtered stay's code gains the meal type as a third part after the two parts of
            // the unfiltered code.
            Assert.Equal("101|1001|BED & BREAKFAST", stay.BasicPropertyInfo.HotelCode);
            Assert.Equal(312.00m, stay.TotalAmount);
            Assert.Equal("BED & BREAKFAST", stay.BasicPropertyInfo.Meals);
        }

        [Fact]
        public void PriceWithNothingCachedSearchesAfreshAfterACheckRates()
        {
            string traceId = NewTraceId();
            Hotelbeds hotel = new Hotelbeds();
            // The CheckRates comes first, and Price then runs under a new trace id, so nothing is
            // cached for it and it has to search again; it must still list all three room types of
            // 1001.
            hotel.CheckRates(CheckRatesRQ(traceId, SearchAndPrice(traceId).RoomTypes[0].RoomTypeCode));

            HotelRoomRS rooms = Common.Deserialize<HotelRoomRS>(hotel.Price(SearchRQ(NewTraceId(), "EUR", "1001"), "101|1001"));

            Assert.Equal(3, rooms.RoomTypes.Length);
        }

        [Fact]
        public void AMultiCitySearchAfterACheckRatesFindsEachHotelOfEachDestinationOnce()
        {
            string traceId = NewTraceId();
            Hotelbeds hotel = new Hotelbeds();
            hotel.CheckRates(CheckRatesRQ(traceId, SearchAndPrice(traceId).RoomTypes[0].RoomTypeCode));
            // Null hotel codes make this a whole-city search, and HotelBedsCode below lists two
            // destinations split by a comma.
            HotelSearchRQ request = SearchRQ(NewTraceId(), "GBP", null);
            // City 20's hotels lie in two supplier destinations: 2001 in LON, 2002 in LCY.
            request.Request.HotelCity = new HotelCity { HotelBedsCode = "LON,LCY", GTCityId = 20, CountryCode = "GB" };
            HotelSearchRS response = NewSearchRS();

            hotel.Search(request, ref response);

            // 3 nights x 2 adults: 2001's room only at 60.00, 2002's breakfast at 48.00.
            Assert.Equal(new[] { ("201|2001", 360.00m), ("202|2002", 288.00m) }, response.HotelStays.Select(s => (s.BasicPropertyInfo.HotelCode, s.TotalAmount)).OrderBy(s => s.HotelCode));
        }

        [Fact]
        public void SearchesOfTwoAgentsAtOnceEachGoOutWithTheirOwnCredentials()
        {
            // Twenty rounds make it likely that the two parallel searches overlap; if credentials
            // crossed between them, the good response would lose its stay or the wrong one would
            // gain one.
            for (int round = 0; round < 20; round++)
            {
                HotelSearchRQ good = SearchRQ(NewTraceId(), "EUR", "1001"), wrong = SearchRQ(NewTraceId(), "EUR", "1001");
                wrong.AgentSupplierMapping = Mapping("wrong-secret");
                HotelSearchRS goodRS = NewSearchRS(), wrongRS = NewSearchRS();

                // Each lambda builds its own Hotelbeds, so only state shared outside the instances
                // could mix the two agents.
                Parallel.Invoke(() => new Hotelbeds().Search(good, ref goodRS), () => new Hotelbeds().Search(wrong, ref wrongRS));

                Assert.Single(goodRS.HotelStays);
                Assert.Empty(wrongRS.HotelStays);
            }
        }

        [Fact]
        public void CancelOfAnUnknownReferenceFindsNone()
        {
            string traceId = NewTraceId();

            // "102-" is the prefix a real booking reference gets in JobTests, but no booking
            // stands behind this one, and the reply is plain text rather than a serialized
            // response.
            string result = new Hotelbeds().CancelBookingRQRS(new HotelCancelRQRS { TraceId = traceId, AgentSupplierMapping = Mapping(), FileBookingId = "FB-1", SupplierRef = "102-999999" });

            Assert.Equal("No Reference Found!", result);
        }
    }
}
