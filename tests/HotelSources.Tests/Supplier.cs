using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using HotelBookingEngine;
using HotelbedsApiStandIn;
using SqlServerStandIn;

namespace HotelSources.Tests
{
    /// <summary>
    /// Starts both stand-ins once, on the ports of App.config, and builds the caller's requests.
    /// </summary>
    public static class Supplier
    {
        public const string ApiKey = "test-key", Secret = "test-secret";
        public static readonly DateTime CheckIn = DateTime.Today.AddDays(40);
        static readonly Lazy<bool> started = new Lazy<bool>(() =>
        {
            // Walks up from the test binary folder, one parent at a time, until a folder holding
            // db/HotelInfo.sql is found; the scripts and stub files below are all located relative
            // to that root.
            string root = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "db", "HotelInfo.sql")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            if (Directory.Exists(ConfigurationManager.AppSettings["LogFolder"]))
                Directory.Delete(ConfigurationManager.AppSettings["LogFolder"], true);
            // The schema script is listed before the seed script, so the seed data is applied to
            // tables that already exist.
            new TdsServer(14391, new[] { Path.Combine(root, "db", "HotelInfo.sql"), Path.Combine(root, "stubs", "SqlServer", "seed.sql") });
            new ApiServer(18091, ApiKey, Secret, Path.Combine(root, "stubs", "HotelbedsApi", "inventory.xml"));
            return true;
        });

        public static void Start()
        {
            // Reading Value forces the lazy body to run; the discard drops the true it returns.
            _ = started.Value;
        }

        public static string NewTraceId()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each test's trace id is
            // distinct and can be matched as a plain substring in Log.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// The secret and supplierCode parameters let a test build a mapping that differs from the
        /// defaults; UserName is always ApiKey and Currency is always GBP.
        /// </summary>
        public static List<AgentSupplierMapping> Mapping(string secret = Secret, string supplierCode = "HBS")
        {
            return new List<AgentSupplierMapping> { new AgentSupplierMapping { SupplierCode = supplierCode, UserName = ApiKey, Password = secret, Currency = "GBP" } };
        }

        public static List<CurrencyConversion> Conversion()
        {
            return new List<CurrencyConversion>
            {
                new CurrencyConversion { FromCurrency = "EUR", CurrentConversionFactor = 0.85m },
                new CurrencyConversion { FromCurrency = "GBP", CurrentConversionFactor = 1.17m }
            };
        }

        /// <summary>One room of two adults, three nights, city 10 (supplier code PMI).</summary>
        public static HotelSearchRQ SearchRQ(string traceId, string currency, string hotelCodes, string mealType = null)
        {
            // Every request reuses the static CheckIn, so a three-night stay runs from CheckIn to
            // CheckIn.AddDays(3) throughout a run, and EchoToken is derived from the trace id.
            return new HotelSearchRQ
            {
                TraceId = traceId,
                EchoToken = "echo-" + traceId,
                AgentSupplierMapping = Mapping(),
                Request = new Request
                {
                    MealType = mealType,
                    HotelCity = new HotelCity { HotelBedsCode = "PMI", HotelBedsHC = hotelCodes, GTCityId = 10, CountryCode = "ES" },
                    StayDateRange = new StayDateRange { Start = CheckIn, End = CheckIn.AddDays(3) },
                    Rooms = new[] { new RoomStayCandidatesType { GuestCounts = new[] { new GuestCountType { PaxCode = "10", Count = "2" } } } }
                },
                GeneralInfo = new GeneralInfo { RequestedCurrency = currency },
                CurrencyConversion = Conversion(),
                Agent = new Agent { UserName = "agent1", PrePaymentDeadline = 0 }
            };
        }

        public static HotelSearchRS NewSearchRS()
        {
            // The list and Filter are created empty, so Search receives a response with both
            // already set.
            return new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
        }

        public static CheckRatesRQ CheckRatesRQ(string traceId, string roomTypeCode)
        {
            // Rooms holds one BookingRoom with no fields set, and the requested currency is fixed
            // at EUR.
            return new CheckRatesRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = Mapping(),
                Rooms = new[] { new BookingRoom() },
                Accommodation = new Accommodation { RoomTypeCode = roomTypeCode },
                GeneralInfo = new GeneralInfo { RequestedCurrency = "EUR" },
                CurrencyConversion = Conversion(),
                StayDateRange = new StayDateRange { Start = CheckIn, End = CheckIn.AddDays(3) },
                Agent = new Agent { UserName = "agent1", PrePaymentDeadline = 0 }
            };
        }

        public static HotelBookRQ BookRQ(string traceId, string roomTypeCode)
        {
            // FileBookingId is derived from the trace id, so each booking request is tied to its
            // own test.
            return new HotelBookRQ
            {
                TraceId = traceId,
                AgentSupplierMapping = Mapping(),
                FileBookingId = "FB-" + traceId,
                Remarks = "Late arrival",
                Agent = new Agent { UserName = "agent1", PrePaymentDeadline = 0 },
                GeneralInfo = new GeneralInfo { RequestedCurrency = "EUR" },
                CurrencyConversion = Conversion(),
                StayDateRange = new StayDateRange { Start = CheckIn, End = CheckIn.AddDays(3) },
                Accommodation = new Accommodation { RoomTypeCode = roomTypeCode },
                Rooms = new[] { new BookingRoom { Adults = new[] { new Pax { FirstName = "Ana", LastName = "Ruiz" }, new Pax { FirstName = "Luis", LastName = "Ruiz" } } } }
            };
        }

        /// <summary>Searches hotel 1001 in EUR and prices it, as the engine does before a booking.</summary>
        public static HotelRoomRS SearchAndPrice(string traceId)
        {
            HotelSearchRS response = NewSearchRS();
            // Search fills response through ref, but nothing here reads it afterwards; the call
            // only runs the search step before pricing.
            new Hotelbeds().Search(SearchRQ(traceId, "EUR", "1001"), ref response);
            // Price receives a second SearchRQ built the same way and returns a string, which
            // Core.Common.Deserialize turns into the HotelRoomRS handed back to the caller.
            return Core.Common.Deserialize<HotelRoomRS>(new Hotelbeds().Price(SearchRQ(traceId, "EUR", "1001"), "101|1001"));
        }

        /// <summary>The Audit.log lines of a trace.</summary>
        public static string[] Log(string traceId)
        {
            // Reads the whole Audit.log and keeps every line containing the trace id as a
            // substring; File.ReadAllLines throws if the file has not been written yet.
            return File.ReadAllLines(Path.Combine(ConfigurationManager.AppSettings["LogFolder"], "Audit.log")).Where(l => l.Contains(traceId)).ToArray();
        }
    }
}
