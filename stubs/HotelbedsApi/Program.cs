// STAND-IN for the Hotelbeds supplier API, for the tests and the example only; not the supplier's service.
// Written from what src/Hotelbeds.cs sends and reads. It answers the calls the jobs make (availability,
// checkrates, booking, cancellation) and the content API's hotel list of a destination, from the inventory file it
// is given; bookings live in memory.
// Every call must carry Api-Key (its key) and X-Signature (SHA-256 hex of key + secret + Unix seconds).
// Usage: dotnet run --project stubs/HotelbedsApi -- <port> <apiKey> <secret> <inventory.xml>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace HotelbedsApiStandIn
{
    public class ApiServer
    {
        static readonly XNamespace Ns = "http://www.hotelbeds.com/schemas/messages";
        const string Declaration = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>";
        readonly HttpListener listener = new HttpListener();
        readonly string apiKey, secret;
        readonly XElement inventory;
        readonly Dictionary<string, XElement> bookings = new Dictionary<string, XElement>();
        int lastReference;

        public static void Main(string[] args)
        {
            new ApiServer(int.Parse(args[0]), args[1], args[2], args[3]);
            Console.WriteLine("Hotelbeds API stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public ApiServer(int port, string apiKey, string secret, string inventoryFile)
        {
            this.apiKey = apiKey;
            this.secret = secret;
            inventory = XElement.Load(inventoryFile);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    Task.Run(() => Serve(context));
                }
            });
        }

        /// <summary>A client error with its status code.</summary>
        class ApiException : Exception
        {
            public readonly int Status;
            public ApiException(int status, string message) : base(message) { Status = status; }
        }

        void Serve(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            try
            {
                if (request.Headers["Api-Key"] != apiKey || !SignatureValid(request.Headers["X-Signature"]))
                    throw new ApiException(401, "Authentication failed: wrong Api-Key or X-Signature.");
                string path = request.Url.AbsolutePath.TrimEnd('/');
                XElement body = request.HttpMethod == "POST" ? XElement.Load(request.InputStream) : null;
                XElement answer;
                if (request.HttpMethod == "POST" && path == "/hotel-api/1.0/hotels")
                    answer = Availability(body);
                else if (request.HttpMethod == "POST" && path == "/hotel-api/1.0/checkrates")
                    answer = CheckRates(body);
                else if (request.HttpMethod == "POST" && path == "/hotel-api/1.0/bookings")
                    answer = Book(body);
                else if (request.HttpMethod == "DELETE" && path.StartsWith("/hotel-api/1.0/bookings/"))
                    answer = Cancel(path.Substring("/hotel-api/1.0/bookings/".Length), request.QueryString["cancellationFlag"]);
                else if (request.HttpMethod == "GET" && path == "/hotel-content-api/1.0/hotels")
                    answer = Content(request.QueryString["destinationCode"]);
                else
                    throw new ApiException(404, "No such operation.");
                // No hotels are answered with an empty hotels element written exactly so.
                string text = answer.Element(Ns + "hotels") is XElement hotels && !hotels.HasElements
                    ? "<" + answer.Name.LocalName + " xmlns=\"" + Ns + "\"><hotels total=\"0\"/></" + answer.Name.LocalName + ">"
                    : answer.ToString(SaveOptions.DisableFormatting);
                Reply(context, 200, Declaration + text);
            }
            catch (ApiException e)
            {
                Reply(context, e.Status, Error(e.Status, e.Message));
            }
            catch (Exception e)
            {
                Reply(context, 400, Error(400, "Malformed request: " + e.Message));
            }
        }

        bool SignatureValid(string signature)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            for (long seconds = now - 300; seconds <= now + 300; seconds++)
                if (string.Equals(signature, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(apiKey + secret + seconds))), StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }

        static string Error(int status, string message)
        {
            return Declaration + new XElement("error", new XElement("code", status), new XElement("message", message)).ToString(SaveOptions.DisableFormatting);
        }

        static void Reply(HttpListenerContext context, int status, string text)
        {
            byte[] body = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/xml";
            // Only successful answers are compressed: the client reads error bodies as plain text.
            if (status == 200 && (context.Request.Headers["Accept-Encoding"] ?? "").Contains("gzip"))
            {
                MemoryStream zipped = new MemoryStream();
                using (GZipStream gzip = new GZipStream(zipped, CompressionMode.Compress))
                    gzip.Write(body);
                body = zipped.ToArray();
                context.Response.AddHeader("Content-Encoding", "gzip");
            }
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }

        XElement Availability(XElement rq)
        {
            XElement stay = rq.Elements().First(e => e.Name.LocalName == "stay");
            DateTime checkIn = Date(stay.Attribute("checkIn").Value), checkOut = Date(stay.Attribute("checkOut").Value);
            List<XElement> found = new List<XElement>();
            // Only the hotels named in the request's hotel elements are priced. A request that
            // gives only a destination finds nothing here, whereas the supplier's availability
            // search also accepts a destination.
            foreach (string code in rq.Descendants().Where(e => e.Name.LocalName == "hotel").Select(e => e.Value.Trim()))
            {
                XElement hotel = inventory.Elements("hotel").FirstOrDefault(h => (string)h.Attribute("code") == code);
                if (hotel == null)
                    continue;
                List<XElement> rooms = new List<XElement>();
                foreach (XElement room in hotel.Elements("room"))
                {
                    List<XElement> rates = new List<XElement>();
                    foreach (XElement occupancy in rq.Descendants().Where(e => e.Name.LocalName == "occupancy"))
                    {
                        int roomCount = (int)occupancy.Attribute("rooms");
                        if ((int)room.Attribute("allotment") < roomCount)
                            continue;
                        int[] ages = occupancy.Descendants().Where(e => e.Name.LocalName == "pax" && (string)e.Attribute("type") == "CH").Select(e => (int)e.Attribute("age")).ToArray();
                        foreach (XElement board in room.Elements("board"))
                            rates.Add(RateOf(Price(hotel, room, board, checkIn, checkOut, roomCount, (int)occupancy.Attribute("adults"), ages)));
                    }
                    if (rates.Count > 0)
                        rooms.Add(RoomOf(room, rates));
                }
                if (rooms.Count > 0)
                    found.Add(HotelOf(hotel, new XElement(Ns + "rooms", rooms)));
            }
            return new XElement(Ns + "availabilityRS",
                new XElement(Ns + "hotels", new XAttribute("checkIn", checkIn.ToString("yyyy-MM-dd")), new XAttribute("checkOut", checkOut.ToString("yyyy-MM-dd")), new XAttribute("total", found.Count), found));
        }

        /// <summary>The codes of the inventory's hotels in a destination.</summary>
        XElement Content(string destination)
        {
            // Only each hotel's code is returned, and every match comes at once. The supplier's
            // content API returns more fields per hotel and pages its list with from and to.
            return new XElement(Ns + "hotelsRS", new XElement(Ns + "hotels",
                inventory.Elements("hotel").Where(h => (string)h.Attribute("destinationCode") == destination).Select(h => new XElement(Ns + "hotel", new XAttribute("code", (string)h.Attribute("code"))))));
        }

        XElement CheckRates(XElement rq)
        {
            List<PricedRate> rates = RatesOf(rq);
            return new XElement(Ns + "checkRateRS", HotelOf(rates[0].Hotel, RoomsOf(rates, false),
                new XAttribute("totalNet", Amount(rates.Sum(r => r.Net)))));
        }

        XElement Book(XElement rq)
        {
            List<PricedRate> rates = RatesOf(rq);
            XElement holder = rq.Elements().First(e => e.Name.LocalName == "holder");
            lock (bookings)
            {
                string reference = "102-" + (++lastReference).ToString("D6");
                XElement booking = new XElement(Ns + "booking",
                    new XAttribute("reference", reference),
                    new XAttribute("clientReference", (string)rq.Elements().FirstOrDefault(e => e.Name.LocalName == "clientReference") ?? ""),
                    new XAttribute("status", "CONFIRMED"),
                    new XAttribute("totalNet", Amount(rates.Sum(r => r.Net))),
                    new XAttribute("currency", (string)rates[0].Hotel.Attribute("currency")),
                    new XElement(Ns + "holder", new XAttribute("name", (string)holder.Attribute("name")), new XAttribute("surname", (string)holder.Attribute("surname"))),
                    HotelOf(rates[0].Hotel, RoomsOf(rates, true)));
                bookings[reference] = booking;
                return new XElement(Ns + "bookingRS", booking);
            }
        }

        XElement Cancel(string reference, string flag)
        {
            // Only CANCELLATION is accepted. The supplier also takes SIMULATION, which prices a
            // cancellation without cancelling the booking.
            if (flag != "CANCELLATION")
                throw new ApiException(400, "cancellationFlag must be CANCELLATION.");
            lock (bookings)
            {
                if (!bookings.Remove(reference, out XElement booking))
                    throw new ApiException(404, "Booking " + reference + " not found.");
                booking.SetAttributeValue("status", "CANCELLED");
                return new XElement(Ns + "bookingCancellationRS", booking);
            }
        }

        /// <summary>One rate of the inventory, priced for a stay and an occupancy.</summary>
        class PricedRate
        {
            public XElement Hotel, Room, Board;
            public DateTime CheckIn, CheckOut;
            public int Rooms, Adults;
            public int[] Ages;
            public decimal Nightly, Net;
            public string Key;
        }

        PricedRate Price(XElement hotel, XElement room, XElement board, DateTime checkIn, DateTime checkOut, int rooms, int adults, int[] ages)
        {
            int nights = (checkOut - checkIn).Days;
            if (nights < 1 || rooms < 1 || adults < 1)
                throw new ApiException(400, "Stay or occupancy out of range.");
            decimal nightly = adults * (decimal)board.Attribute("adultPrice") + ages.Length * (decimal)board.Attribute("childPrice");
            return new PricedRate
            {
                Hotel = hotel, Room = room, Board = board, CheckIn = checkIn, CheckOut = checkOut, Rooms = rooms, Adults = adults, Ages = ages,
                Nightly = nightly,
                Net = nightly * nights * rooms,
                // Everything needed to price the rate again; it contains '|'.
                Key = string.Join("|", checkIn.ToString("yyyyMMdd"), checkOut.ToString("yyyyMMdd"), (string)hotel.Attribute("code"), (string)room.Attribute("code"),
                    (string)board.Attribute("code"), rooms, adults, string.Join("~", ages))
            };
        }

        /// <summary>The rates of the rateKey attributes of a checkrates or booking request, priced again.</summary>
        List<PricedRate> RatesOf(XElement rq)
        {
            List<PricedRate> rates = new List<PricedRate>();
            foreach (XElement room in rq.Descendants().Where(e => e.Name.LocalName == "room"))
            {
                string[] part = ((string)room.Attribute("rateKey") ?? "").Split('|');
                XElement hotel = part.Length == 8 ? inventory.Elements("hotel").FirstOrDefault(h => (string)h.Attribute("code") == part[2]) : null;
                XElement inventoryRoom = hotel?.Elements("room").FirstOrDefault(r => (string)r.Attribute("code") == part[3]);
                XElement board = inventoryRoom?.Elements("board").FirstOrDefault(b => (string)b.Attribute("code") == part[4]);
                if (board == null || !int.TryParse(part[5], out int rooms) || !int.TryParse(part[6], out int adults)
                    || !DateTime.TryParseExact(part[0], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime checkIn)
                    || !DateTime.TryParseExact(part[1], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime checkOut)
                    || (rates.Count > 0 && rates[0].Hotel != hotel))
                    throw new ApiException(400, "Invalid rateKey: " + (string)room.Attribute("rateKey"));
                int[] ages = part[7].Split('~', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                rates.Add(Price(hotel, inventoryRoom, board, checkIn, checkOut, rooms, adults, ages));
            }
            if (rates.Count == 0)
                throw new ApiException(400, "No rateKey given.");
            return rates;
        }

        static XElement HotelOf(XElement hotel, params object[] content)
        {
            return new XElement(Ns + "hotel",
                new[] { "code", "name", "categoryName", "destinationName", "latitude", "longitude", "currency" }.Select(a => new XAttribute(a, (string)hotel.Attribute(a) ?? "")),
                content);
        }

        static XElement RoomOf(XElement room, IEnumerable<XElement> rates)
        {
            return new XElement(Ns + "room", new XAttribute("code", (string)room.Attribute("code")), new XAttribute("name", (string)room.Attribute("name")),
                new XElement(Ns + "rates", rates));
        }

        static XElement RoomsOf(List<PricedRate> rates, bool booked)
        {
            return new XElement(Ns + "rooms", rates.Select(r =>
            {
                XElement rate = RateOf(r);
                if (booked)
                {
                    rate.SetAttributeValue("rateType", null);
                    rate.SetAttributeValue("rateComments", (string)r.Hotel.Attribute("rateComments") ?? "");
                }
                else
                    rate.SetAttributeValue("rateType", "BOOKABLE");
                return RoomOf(r.Room, new[] { rate });
            }));
        }

        static XElement RateOf(PricedRate r)
        {
            XElement board = r.Board;
            int? freeDays = (int?)board.Attribute("freeCancelDays");
            DateTime penaltyFrom = freeDays == null ? DateTime.Today : r.CheckIn.AddDays(-freeDays.Value).AddHours(23).AddMinutes(59);
            // Every rate here has exactly one cancellation policy, paymentType is always AT_WEB,
            // and packaging is always false. The supplier's rates can instead carry several
            // policies, be paid AT_HOTEL, or be packaged.
            XElement rate = new XElement(Ns + "rate",
                new XAttribute("rateKey", r.Key),
                new XAttribute("rateClass", freeDays == null ? "NRF" : "NOR"),
                new XAttribute("rateType", (string)board.Attribute("rateType")),
                new XAttribute("net", Amount(r.Net)),
                new XAttribute("allotment", (string)r.Room.Attribute("allotment")),
                new XAttribute("paymentType", "AT_WEB"),
                new XAttribute("packaging", "false"),
                new XAttribute("boardCode", (string)board.Attribute("code")),
                new XAttribute("boardName", (string)board.Attribute("name")),
                new XAttribute("rooms", r.Rooms),
                new XAttribute("adults", r.Adults),
                new XAttribute("children", r.Ages.Length),
                r.Ages.Length > 0 ? new XAttribute("childrenAges", string.Join(",", r.Ages)) : null,
                new XElement(Ns + "cancellationPolicies",
                    new XElement(Ns + "cancellationPolicy", new XAttribute("amount", Amount(r.Nightly * r.Rooms)), new XAttribute("from", penaltyFrom.ToString("yyyy-MM-ddTHH:mm:ss")))));
            if (board.Attribute("offer") != null)
                rate.Add(new XElement(Ns + "offers", new XElement(Ns + "offer", new XAttribute("name", (string)board.Attribute("offer")), new XAttribute("amount", (string)board.Attribute("offerAmount")))));
            return rate;
        }

        static DateTime Date(string text)
        {
            if (!DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime date))
                throw new ApiException(400, "Invalid date: " + text);
            return date;
        }

        static string Amount(decimal amount)
        {
            return amount.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }
}
