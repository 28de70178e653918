/*
 * Connects the booking engine to a hotel supplier's XML API for availability search, room pricing,
 * rate checks, booking and cancellation. Each public entry point first loads the agent's key and
 * secret through getCredentials. It then builds an XML body, sends it with GetSupplierRS, which
 * signs each call with a SHA-256 of key, secret and Unix seconds, and parses the reply into engine
 * types. Search saves its responses through Audit under the trace id. Search_Filter and Price read
 * them back, with Price falling back to a fresh request, and CheckRatesRS reads the room list that
 * Price saved. Instance fields carry state between a public call and its helpers, and amounts stay
 * in the supplier currency until multiplied by ConversionRate.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using Core;
using HotelBookingEngine;

namespace HotelSources
{
    /// <summary>
    /// Implements IHotel with per-call state held in instance fields. Each public method overwrites
    /// the fields it needs (credentials, _searchRequest, traceid, HotelActionURL, ConversionRate),
    /// so the private helpers read whatever the most recent public call on this instance stored
    /// there.
    /// </summary>
    public class Hotelbeds : IHotel
    {
        /// <summary>
        /// Set by getCredentials on every public call, per instance, so concurrent requests each
        /// sign with their own agent's key.
        /// </summary>
        public string _userName = string.Empty;
        /// <summary>
        /// The secret paired with _userName. It is never sent as a header; GetSupplierRS only uses
        /// it as part of the hashed signature input.
        /// </summary>
        public string _password = string.Empty;
        /// <summary>
        /// The search criteria of the latest Search or Price call. GetSearchRQ, GetSearchRS,
        /// GetRoomTypes and the cancellation code read rooms, dates, agent, meal type and currency
        /// data from it, so those helpers expect it to be set before they run. CheckRatesRS also
        /// reads it in its branch without supplier policies.
        /// </summary>
        HotelSearchRQ _searchRequest;
        /// <summary>
        /// Supplier API host, from the HotelbedsBaseURL setting; declared first so the URLs below use it.
        /// </summary>
        public static string BaseURL = ConfigurationManager.AppSettings["HotelbedsBaseURL"] ?? "https://api.hotelbeds.com";
        /// <summary>
        /// Per instance, like the credentials, and reassigned for search and checkrates calls, so
        /// its value depends on this instance's last operation.
        /// </summary>
        public string HotelActionURL = BaseURL + "/hotel-api/1.0/hotels";
        /// <summary>
        /// Static root of the content API. GetHotelIdByDestCodeRQ appends a query string with a
        /// destination code to list that destination's hotels.
        /// </summary>
        public static string HotelContentApiActionURL = BaseURL + "/hotel-content-api/1.0/hotels/";

        public static string imagepath = "http://photos.hotelbeds.com/giata/original/";
        /// <summary>
        /// Trace id of the current call. It is the suffix of every saved XML key and the id of
        /// every audit entry, and GetSupplierRS passes it when wrapping error text.
        /// </summary>
        string traceid = string.Empty;
        /// <summary>
        /// Multiplier from the supplier currency to the requested currency, starting at 1.
        /// GetSearchRS resets it to 1 for each hotel. GetRoomRS, CheckRatesRS and GetBookingRS
        /// assign it only when the currencies differ, so a same-currency call there keeps whatever
        /// value the field already holds on this instance.
        /// </summary>
        decimal ConversionRate = decimal.One;
        public Hotelbeds()
        { }

        #region Search Hotel
        /// <summary>
        /// Fills response.HotelStays for one search. With a meal type, or a response already saved
        /// for this trace id, and no specific hotel reference, it re-parses the saved text through
        /// Search_Filter instead of calling the supplier. Otherwise a comma-separated supplier city
        /// code sends one request per city in parallel, and a single code sends one request. Every
        /// failure is written to Audit; nothing is thrown to the caller, and response keeps
        /// whatever hotels were added before the failure.
        /// </summary>
        public void Search(HotelSearchRQ pSearchRequest, ref HotelSearchRS response)
        {
            try
            {
                // Without credentials no request can be signed, so the whole search is skipped and
                // only an audit entry records it.
                if (getCredentials(pSearchRequest.AgentSupplierMapping))
                {
                    string pRequest = string.Empty;
                    string searchRS = string.Empty;
                    int SupplierCount = 0, ParseCount = 0;
                    // Stored before any helper runs, because GetSearchRQ and GetSearchRS read the
                    // criteria from this field rather than from a parameter.
                    _searchRequest = pSearchRequest;
                    // Taken from the request here so that every saved key and audit entry below
                    // carries this search's trace id.
                    traceid = _searchRequest.TraceId;
                    // If a meal type is requested or a cached response exists, filter the cached response
                    if ((string.IsNullOrEmpty(_searchRequest.Request.MealType) == false || Audit.IsExist("HB/Search/RS_" + traceid) == true) && _searchRequest.Request.HotelRef == null)
                    {
                        // Re-parsing the saved response applies the current MealType inside
                        // GetSearchRS, so a meal change re-filters previous results without
                        // another supplier call.
                        Search_Filter(ref response);
                    }
                    else
                    {
                        // CheckRates points HotelActionURL at the checkrates endpoint. It is reset
                        // here so the search always posts to the hotels endpoint.
                        HotelActionURL = BaseURL + "/hotel-api/1.0/hotels";
                        try
                        {
                            // A comma in the supplier city code marks a multi-destination search;
                            // each part is queried separately.
                            if (pSearchRequest.Request.HotelCity.HotelBedsCode.Contains(","))
                            {
                                string RequestXml = string.Empty, ResponseXml = string.Empty;
                                // Hotels from all cities are gathered here first and appended to
                                // response only once, after every city has finished.
                                HotelSearchRS response_multi = new HotelSearchRS();
                                response_multi.HotelStays = new List<HotelStay>();
                                // Gives the per-city parsing the same filter that response
                                // carries, so the meal and rating lists built while parsing each
                                // city end up on response.Filter.
                                response_multi.Filter = response.Filter;
                                // One supplier request per comma-separated city code. Each request
                                // is built with that city code, has its own response text and is
                                // parsed, one at a time, into response_multi, which is merged into
                                // response below.
                                Parallel.ForEach(pSearchRequest.Request.HotelCity.HotelBedsCode.Split(','), CityCode =>
                                {
                                    string searchRS = string.Empty;
                                    string RQ = GetSearchRQ(CityCode);
                                    // Each city has its own local searchRS. HotelActionURL was
                                    // reset above, so every city posts to the hotels endpoint.
                                    if (GetSupplierRS(RQ, HotelActionURL, ref searchRS))
                                    {
                                        // The supplier calls run concurrently, but GetSearchRS and
                                        // the appends touch shared state: response_multi, both
                                        // counters, ConversionRate and the concatenated XML. The
                                        // lock makes the parsing of each city run one at a time.
                                        lock (response_multi)
                                        {
                                            // The raw requests and responses are concatenated in
                                            // completion order, not city order, so they can be
                                            // saved as one wrapped document after the loop.
                                            RequestXml += RQ;
                                            ResponseXml += searchRS;
                                            GetSearchRS(searchRS, ref response_multi, ref SupplierCount, ref ParseCount);
                                        }
                                    }
                                    else
                                    {
                                        // A failed city is saved under keys that include the city
                                        // code and is audited on its own; the other cities still
                                        // proceed.
                                        Audit.SaveXml("HB/Search/RQ_" + CityCode + traceid, RQ);
                                        Audit.SaveXml("HB/Search/RS_" + CityCode + traceid, searchRS);
                                        Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "HotelBeds", false, RQ, searchRS);
                                    }
                                });

                                // The combined texts are saved only when at least one hotel was
                                // parsed. The RS key written here is the one Search_Filter and
                                // Price later read, and the HotelResults wrapper is what
                                // GetRoomRS's absolute XPath expects.
                                if (response_multi != null && response_multi.HotelStays != null && response_multi.HotelStays.Count > 0)
                                {
                                    Audit.SaveXml("HB/Search/RQ_" + traceid, "<HotelRequests>" + RequestXml + "</HotelRequests>");
                                    Audit.SaveXml("HB/Search/RS_" + traceid, "<HotelResults>" + ResponseXml + "</HotelResults>");
                                    // Concat keeps any hotels already in response ahead of the
                                    // newly parsed ones.
                                    response.HotelStays = response.HotelStays.Concat(response_multi.HotelStays).ToList();
                                    Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "HotelBeds", true, "<HotelRequests>" + RequestXml + "</HotelRequests>", "<HotelResults>" + ResponseXml + "</HotelResults>", SupplierCount, ParseCount);
                                }
                                
                            }
                            else
                            {
                                // For a single destination the empty city code makes GetSearchRQ
                                // use the request's supplier hotel codes or, without those, the
                                // stored hotel list of the city.
                                pRequest = GetSearchRQ("");
                                Audit.SaveXml("HB/Search/RQ_" + traceid, pRequest);
                            }
                        }
                        catch (Exception ex)
                        {
                            Audit.Add(traceid, EventType.Search.ToString(), "error while generating search request: Exception - " + ex.Message, ex.ToString(), "HotelBeds", false, "", "");
                            // No request was built, so none goes out.
                            return;
                        }

                        // Handles only the single-code case. For a multi-city search this
                        // condition is false, and the inner check in the else branch keeps it from
                        // logging a second failure.
                        if (!pSearchRequest.Request.HotelCity.HotelBedsCode.Contains(",") && GetSupplierRS(pRequest, HotelActionURL, ref searchRS))
                        {
                            try
                            {
                                // Wrapped in HotelResults so the saved text has the same form as
                                // the multi-city one and matches the /HotelResults path used when
                                // pricing rooms.
                                Audit.SaveXml("HB/Search/RS_" + traceid, "<HotelResults>" + searchRS + "</HotelResults>");
                                GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                                Audit.Add(traceid, EventType.Search.ToString(), "successfull supplier interation", string.Empty, "HotelBeds", true, pRequest, searchRS, SupplierCount, ParseCount);
                            }
                            catch (Exception ex)
                            {
                                Audit.Add(traceid, EventType.Search.ToString(), "exception while parsing response: Exception - " + ex.Message, ex.ToString(), "HotelBeds", false, pRequest, "");
                            }
                        }
                        else
                        {
                            if (!pSearchRequest.Request.HotelCity.HotelBedsCode.Contains(","))
                            {
                                Audit.SaveXml("HB/Search/RS_" + traceid, searchRS);
                                Audit.Add(traceid, EventType.Search.ToString(), "supplier interation failed", string.Empty, "HotelBeds", false, pRequest, searchRS);
                            }
                        }
                    }
                }
                else
                    Audit.Add(pSearchRequest.TraceId, EventType.Search.ToString(), "Credentials Not Found", string.Empty, "HotelBeds", false, "", "");
            }
            catch (Exception ex)
            {
                // Catches anything the inner blocks do not, so no exception reaches the caller;
                // only one audit entry is written.
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
        }

        /// <summary>
        /// Rebuilds results from the response Search saved for the current trace id, without any
        /// supplier call. It relies on _searchRequest and traceid already set by Search, and the
        /// supplier and parse counts it collects are discarded.
        /// </summary>
        public void Search_Filter(ref HotelSearchRS response)
        {
            try
            {
                string searchRS = string.Empty;
                try
                {
                    int SupplierCount = 0, ParseCount = 0;
                    // Reads the text Search saved under this key, which may hold several
                    // availabilityRS documents inside one HotelResults wrapper.
                    searchRS = Audit.FetchHotelXml("HB/Search/RS_" + traceid);
                    GetSearchRS(searchRS, ref response, ref SupplierCount, ref ParseCount);
                }
                catch (Exception exception)
                {
                    // The serialized search request is logged in place of a supplier request,
                    // since none was sent on this path.
                    Audit.Add(traceid, EventType.Search.ToString(), "exception while applying mealtype filter: Exception- " + exception.Message, exception.ToString(), "HotelBeds", false, Common.Serialize<HotelSearchRQ>(_searchRequest), "");
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
        }

        #endregion

        #region Get Rooms
        /// <summary>
        /// Returns the serialized room list for one hotel, or an empty string without credentials.
        /// It prefers the search response saved for the trace id and builds and sends a new
        /// availability request only when that text is empty. The parsed rooms are saved under a
        /// Rooms/ParseRS_ key, which CheckRatesRS later compares against. HotelId is a
        /// pipe-separated value that GetRoomRS splits.
        /// </summary>
        public string Price(HotelSearchRQ pSearchRequest, string HotelId)
        {
            string pRooms = string.Empty;
            if (getCredentials(pSearchRequest.AgentSupplierMapping))
            {
                string request = string.Empty;
                string pPriceRS = string.Empty;
                _searchRequest = pSearchRequest;
                traceid = _searchRequest.TraceId;
                try
                {
                    pPriceRS = Audit.FetchHotelXml("HB/Search/RS_" + traceid);
                    // Only an exactly empty string counts as missing; any other value, including
                    // null, is passed straight to parsing.
                    if (pPriceRS == string.Empty)
                    {
                        request = GetSearchRQ("");
                    }
                }
                catch (Exception exception)
                {
                    Audit.Add(traceid, EventType.PriceRQRS.ToString(), "error while generating search request: Exception - " + exception.Message, exception.ToString(), "HotelBeds", false, "", "");
                }

                // CheckRates points HotelActionURL at the checkrates endpoint.
                HotelActionURL = BaseURL + "/hotel-api/1.0/hotels";
                // Short-circuits: with a saved response no supplier call is made. HotelActionURL
                // was reset just above because CheckRates may have pointed it elsewhere.
                if (pPriceRS != string.Empty || GetSupplierRS(request, HotelActionURL, ref pPriceRS))
                {
                    try
                    {
                        // A non-empty request means the response is fresh and unwrapped, so it
                        // gets the same HotelResults wrapper as the saved form before it is saved
                        // and parsed.
                        if (!string.IsNullOrEmpty(request))
                        {
                            pPriceRS = "<HotelResults>" + pPriceRS + "</HotelResults>";
                            Audit.SaveXml("HB/Search/RS_" + traceid, pPriceRS);
                        }
                        // GetRoomRS returns either the serialized room list or a serialized error,
                        // and either one is saved and returned.
                        pRooms = GetRoomRS(pPriceRS, HotelId);
                        // This key, built from the trace id and the source name, is the one
                        // CheckRatesRS reads to find the RoomTypeCode the agent picked.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.HotelBeds.ToString(), pRooms);
                    }
                    catch (Exception exception)
                    {
                        Audit.Add(traceid, EventType.PriceRQRS.ToString(), "exception while parsing response: Exception - " + exception.Message, exception.ToString(), "HotelBeds", false, request, "");
                    }
                }
                else
                    Audit.Add(traceid, EventType.PriceRQRS.ToString(), " exception while supplier interation: Exception ", string.Empty, "HotelBeds", false, request, pPriceRS);
            }
            else
                Audit.Add(pSearchRequest.TraceId, EventType.PriceRQRS.ToString(), "Credentials Not Found", string.Empty, "HotelBeds", false, "", "");
            return pRooms;

        }
        /// <summary>
        /// Fetches the content API's hotel list for one destination with a GET, since the body is
        /// empty, and returns the raw XML. For a single-city search the request's own code is used
        /// whatever the argument is. On any failure it returns a plain sentence, which is not XML,
        /// so LoadXml in GetSearchRQ throws and the caller's catch logs it.
        /// </summary>
        private string GetHotelIdByDestCodeRQ(string CityCode = "")
        {
            try
            {
                string pResult = string.Empty;
                string destination = string.Empty;
                if (_searchRequest.Request.HotelCity.HotelBedsCode.Contains(","))
                    destination = CityCode;
                else
                    destination = _searchRequest.Request.HotelCity.HotelBedsCode;
                if (GetSupplierRS("", HotelContentApiActionURL + "?fields=All&destinationCode=" + destination + "&language=ENG&from=1&to=1000", ref pResult))
                    return pResult;
                else
                    return "No HotelId Found!";
            }
            catch
            {
                return "No HotelId Found!";
            }
        }

        #endregion

        #region Common Methods
        /// <summary>
        /// Builds the availability request body from the stored search request. A city code, given
        /// by a multi-city search, limits it to that supplier destination's hotels.
        /// </summary>
        private string GetSearchRQ(string CityCode = "")
        {
            Request Criterion = _searchRequest.Request;
            // A request for one specific hotel without supplier hotel codes has nothing to query,
            // so an empty body is returned.
            if (Criterion.HotelRef != null && !string.IsNullOrEmpty(Criterion.HotelRef.HotelId) && string.IsNullOrEmpty(Criterion.HotelCity.HotelBedsHC))
            {
                return string.Empty;
            }
            StringBuilder pRequest = new StringBuilder();
            string hotelRS = string.Empty;
            XmlDocument xmlDoc = new XmlDocument();
            // The supplier hotel codes are first loaded into a small XML document, and the
            // <hotels> loop below reads them back from it. Empty entries from leading, trailing or doubled
            // commas are dropped here.
            if (!string.IsNullOrEmpty(Criterion.HotelCity.HotelBedsHC))
            {
                StringBuilder hotelCodesXml = new StringBuilder();
                hotelCodesXml.Append(@"<hotelsRS><hotels>");
                for (int i = 0; i < Criterion.HotelCity.HotelBedsHC.Split(',').Length; i++)
                {
                    // The string is split again on each use. For example, ',123,,456,' produces
                    // exactly two hotel elements, 123 and 456.
                    if (!string.IsNullOrEmpty(Criterion.HotelCity.HotelBedsHC.Split(',')[i])) hotelCodesXml.Append(@"<hotel code='" + Criterion.HotelCity.HotelBedsHC.Split(',')[i] + @"'/>");
                }
                hotelCodesXml.Append(@"</hotels></hotelsRS>");
                hotelRS = hotelCodesXml.ToString();
                xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(hotelRS);
            }
            // Without hotel codes, a city code takes its hotels from the supplier's content API,
            // whose document is read back the same way.
            else if (!string.IsNullOrEmpty(CityCode))
                xmlDoc.LoadXml(GetHotelIdByDestCodeRQ(CityCode));
            pRequest.Append(@"<availabilityRQ xmlns='http://www.hotelbeds.com/schemas/messages' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance' >");
            // Check-in and check-out use the fixed yyyy-MM-dd pattern, so the request text does
            // not depend on the server's culture settings.
            pRequest.Append(@"<stay checkIn='" + Criterion.StayDateRange.Start.ToString("yyyy-MM-dd") + @"' checkOut='" + Criterion.StayDateRange.End.ToString("yyyy-MM-dd") + @"' />");
            pRequest.Append("<occupancies>");
            // Rooms with the same adult count and the same child-age string are merged into one
            // entry, and that entry's Rooms counter records how many rooms share it.
            List<GuestCountType> totalguests = new List<GuestCountType>();
            foreach (RoomStayCandidatesType occu in Criterion.Rooms)
            {
                GuestCountType totalguest = new GuestCountType();
                // First throws when a room has no guest entry with PaxCode 10, and the exception
                // ends request building. That entry's Count is written as the adults attribute.
                totalguest.Count = occu.GuestCounts.Where(a => a.PaxCode == "10").First().Count;
                // The PaxCode 8 entry, when present, supplies only its comma-separated Age string;
                // its count is not used, because the child count is derived from the ages.
                GuestCountType totalguestage = occu.GuestCounts.Where(x => x.PaxCode == "8").FirstOrDefault();
                if (totalguestage != null)
                {
                    totalguest.Age = totalguestage.Age;
                }
                totalguest.Rooms = 1;
                // Example: rooms with 2 adults, 2 adults, and 1 adult with age '5' give two
                // entries, (2 adults, no ages, Rooms 2) and (1 adult, age 5, Rooms 1).
                if (!(totalguests.Exists(r => r.Count == totalguest.Count && r.Age == totalguest.Age)))
                    totalguests.Add(totalguest);
                else
                {
                    // Exists above prevents duplicate entries, so exactly one entry matches and
                    // has its room count raised.
                    int Index = 0;
                    foreach (GuestCountType objtotalguest in totalguests)
                    {
                        if (objtotalguest.Count == totalguest.Count && objtotalguest.Age == totalguest.Age)
                        {
                            totalguests[Index].Rooms = totalguests[Index].Rooms + 1;
                        }
                        Index++;

                    }
                }
            }
            foreach (GuestCountType totalguest in totalguests)
            {
                // children is the number of comma parts in the Age string, or empty without ages.
                // For Age '4,9' it is 2, and two CH pax elements with ages 4 and 9 follow.
                pRequest.Append(@"<occupancy rooms='" + totalguest.Rooms + "' adults='" + totalguest.Count + "'  children='" + ((!string.IsNullOrEmpty(totalguest.Age)) ? totalguest.Age.Split(',').Length.ToString() : "") + "'>");
                if (!string.IsNullOrEmpty(totalguest.Age))
                {
                    pRequest.Append("\t<paxes>");
                    for (int i = 0; i <= totalguest.Age.Split(',').Length - 1; i++)
                    {
                        pRequest.Append("<pax type='CH' age='" + totalguest.Age.Split(',')[i] + "'/>");
                    }
                    pRequest.Append("</paxes>");
                }
                pRequest.Append("</occupancy>");
            }
            pRequest.Append("</occupancies>");
            // Hotel codes are read from xmlDoc whenever supplier hotel codes or a city code were
            // given, so the loop expects xmlDoc to contain a hotels element with hotel children
            // carrying a code attribute.
            if (!string.IsNullOrEmpty(Criterion.HotelCity.HotelBedsHC) || !string.IsNullOrEmpty(CityCode))
            {
                pRequest.Append(@"<hotels>");
                for (int i = 0; i <= xmlDoc.SelectSingleNode("//hotels").SelectNodes("hotel").Count - 1; i++)
                {
                    // Every hotel element carries the fixed currency value GBP. The parsers later
                    // compare each returned hotel's currency attribute with the requested currency
                    // to choose ConversionRate.
                    pRequest.Append(@"<hotel currency='GBP'>" + xmlDoc.SelectSingleNode("//hotels").SelectNodes("hotel").Item(i).Attributes["code"].Value + "</hotel>");
                }
                pRequest.Append(@"</hotels>");

            }

            else
            {
                // Without codes or a city code, hotels come from the city's stored list. Blank ids
                // are removed after Take(2000), so fewer than 2000 codes may remain even when the
                // city has more.
                List<string> lstcityHotels = GetCityHotelCodes(Criterion.HotelCity.GTCityId).Take(2000).Where(id => !string.IsNullOrWhiteSpace(id)).ToList();
                // An empty list throws, and the caller's catch records it as a request-building
                // error, so no availability call is made.
                if (!lstcityHotels.Any())
                    throw new Exception("HotelBed City Hotel Codes List not found.");
                pRequest.Append(@"<hotels>");
                pRequest.Append(string.Join("", lstcityHotels.Select(id => "<hotel currency='GBP'>" + id + "</hotel>")));
                pRequest.Append(@"</hotels>");
            }
            pRequest.Append(@"</availabilityRQ>");
            return pRequest.ToString();
        }
        /// <summary>
        /// Parses one availability response into HotelStay entries appended to response.HotelStays,
        /// with at most one priced combination per hotel. It maps supplier hotel codes to local
        /// static rows, applies the MealType filter, picks one rate per requested room, sums a
        /// total and derives a cancellation label, while adding meal and star-rating values to
        /// response.Filter. SupplierCount grows by the hotel elements seen and ParseCount by each
        /// hotel added. An exception is audited and stops parsing of the remaining hotels, but
        /// keeps those already added.
        /// </summary>
        private void GetSearchRS(string searchRS, ref HotelSearchRS response, ref int SupplierCount, ref int ParseCount)
        {
            try
            {
                // Static data is loaded only when missing and kept on the request object, so later
                // parses of the same request reuse it.
                if (_searchRequest.dsHotelData == null)
                {
                    HotelStaticData hsd1 = new HotelStaticData();
                    hsd1.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                    _searchRequest.dsHotelData = hsd1.GetHotelDetailCityWise();
                }
                // Maps each supplier hotel id to its static row. One row may list several
                // comma-separated ids, each trimmed, and the first row that claims an id keeps it;
                // for example, a row holding '12, 34' maps both 12 and 34.
                Dictionary<string, DataRow> hotelDataMap = new Dictionary<string, DataRow>();
                DataTable dt = _searchRequest.dsHotelData.Tables[0];
                string supplierColumnName = "HotelBeds";

                foreach (DataRow row in dt.Rows)
                {
                    string ids = row[supplierColumnName]?.ToString();

                    if (string.IsNullOrWhiteSpace(ids))continue;
                    var hotelIds = ids.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(k => k.Trim()).ToList();

                    foreach (var hotelId in hotelIds)
                    {
                        if (!hotelDataMap.ContainsKey(hotelId))
                            hotelDataMap[hotelId] = row;
                    }
                }

                HashSet<string> responseMeals = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (!string.IsNullOrEmpty(response.Filter.Meals))
                {
                    foreach (string m in response.Filter.Meals.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                        responseMeals.Add(m.Trim());
                }
                HashSet<string> requestMeals = null;

                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                {
                    requestMeals = new HashSet<string>(
                        _searchRequest.Request.MealType
                            .ToUpper()
                            .Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries),
                        StringComparer.OrdinalIgnoreCase
                    );
                }
                var roomstays = _searchRequest.Request.Rooms;

                XmlDocument xmlresult = new XmlDocument();
                // The declaration and namespace text are removed so the unprefixed XPath below
                // matches. The replaced strings must match the supplier text exactly, or the
                // namespace stays and no hotels are found.
                xmlresult.LoadXml(searchRS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("schemaLocation=\"http://www.hotelbeds.com/schemas/messages\"", ""));
                // The descendant path matches whether the text is one bare availabilityRS or
                // several inside a HotelResults wrapper.
                XmlNode rootNode = xmlresult.SelectSingleNode("//availabilityRS/hotels");
                if (rootNode != null)
                {
                    // Counts every element named hotel in the whole document passed in, which for
                    // a saved multi-city response covers all cities.
                    SupplierCount += xmlresult.GetElementsByTagName("hotel").Count;
                    foreach (XmlNode hotel in xmlresult.SelectNodes("//availabilityRS/hotels/hotel"))
                    {
                        // ConversionRate is an instance field. It is 1 for a hotel in the requested
                        // currency, else that currency's factor. A missing conversion entry throws inside
                        // this method's catch and stops parsing the remaining hotels.
                        ConversionRate = decimal.One;
                        if (_searchRequest.GeneralInfo.RequestedCurrency.ToUpper() != hotel.Attributes["currency"].InnerText.ToUpper())
                            ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == (hotel.Attributes["currency"].InnerText.ToUpper())).FirstOrDefault().CurrentConversionFactor;

                        HotelStay objHotelInfo = new HotelStay();
                        objHotelInfo.SourceId = (int)HotelSource.HotelBeds;
                        objHotelInfo.BasicPropertyInfo = new BasicPropertyInfoType();
                        // The first offer name found under any room rate becomes the hotel-level
                        // offer text.
                        if (hotel.SelectSingleNode("rooms/room/rates/rate/offers/offer") != null)
                            objHotelInfo.BasicPropertyInfo.Offer = hotel.SelectSingleNode("rooms/room/rates/rate/offers/offer/@name").Value;

                        //get basic info
                        if (hotel.Attributes["code"] != null)
                            objHotelInfo.BasicPropertyInfo.HotelCode = hotel.Attributes["code"].InnerText;
                        HotelProperty.GetCommonHotelInfo_V1(hotelDataMap, ref response, ref objHotelInfo, supplierColumnName);
                        // A hotel whose HotelCode has nothing before the first pipe after the
                        // static-data step is skipped, and ParseCount is not raised for it.
                        if (string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.HotelCode.Split('|')[0])) continue;

                        //for meal wise caching
                        objHotelInfo.BasicPropertyInfo.HotelCode += (!string.IsNullOrEmpty(_searchRequest.Request.MealType)) ? "|" + _searchRequest.Request.MealType : "";

                        // Static data takes precedence: the supplier's name, rating and
                        // coordinates only fill fields that are still empty.
                        if (hotel.Attributes["name"] != null && string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.HotelName))
                            objHotelInfo.BasicPropertyInfo.HotelName = hotel.Attributes["name"].InnerText;

                        if (hotel.Attributes["categoryName"] != null && string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.StarRating))
                        {
                            // Words and symbols are stripped before GetStarRating. For example, '4
                            // STARS AND A HALF' loses 'STARS', which leaves '4  AND A HALF' with
                            // two spaces, and the two-space replacement turns that into '4.5'.
                            objHotelInfo.BasicPropertyInfo.StarRating = HotelProperty.GetStarRating(hotel.Attributes["categoryName"].InnerText.Replace("SUPERIOR", "").Replace("*", "").Replace("STARS", "").Replace("STAR", "").Replace("KEYS", "").Replace("KEY", "").Replace("  AND A HALF", ".5").Replace("LUXURY", "").Replace("APARTHOTEL", "").Trim());
                            // Each rating is appended once to the comma list. Contains is a
                            // substring test, so '4' counts as present once '4.5' is listed.
                            if (response.Filter.HotelRating == null || !(response.Filter.HotelRating.Contains(objHotelInfo.BasicPropertyInfo.StarRating)))
                                response.Filter.HotelRating = response.Filter.HotelRating + ((!string.IsNullOrEmpty(response.Filter.HotelRating)) ? "," : "") + objHotelInfo.BasicPropertyInfo.StarRating;
                        }
                        if (hotel.Attributes["latitude"] != null && string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.Latitude))
                            objHotelInfo.BasicPropertyInfo.Latitude = hotel.Attributes["latitude"].InnerText;

                        if (hotel.Attributes["longitude"] != null && string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.Longitude))
                            objHotelInfo.BasicPropertyInfo.Longitude = hotel.Attributes["longitude"].InnerText;

                        decimal ListofSupptotal = 0;
                        decimal ListofSuppGSTtotal = 0;

                        decimal GSTCommissiontotal = 0;

                        string boardBasis = string.Empty;
                        string boardBasis1 = string.Empty;

                        // The hotel node is deserialized into typed objects so its rates can be
                        // filtered, grouped and ordered with LINQ.
                        SerializeDeserialize<Hotel> des = new SerializeDeserialize<Hotel>();

                        Hotel htl = des.DeserializeData(hotel.OuterXml);
                        List<Rate> _filterdList = new List<Rate>();
                        // Rates are flattened into one list and each copy takes its room's name,
                        // because the grouping below keys on Name, BoardName and RateType.
                        foreach (var room in htl.Rooms.Room)
                        {
                            foreach (var rate in room.Rates.Rate)
                            {
                                Rate rte = new Rate();
                                rte.Currency = htl.Currency;
                                rte.Name = room.Name;
                                rte.Adults = rate.Adults;
                                rte.Allotment = rate.Allotment;
                                rte.BoardCode = rate.BoardCode;
                                rte.BoardName = rate.BoardName;
                                CancellationPolicies polices = new CancellationPolicies();
                                if (rate.CancellationPolicies != null)
                                    polices.CancellationPolicy = rate.CancellationPolicies.CancellationPolicy;
                                rte.CancellationPolicies = polices;
                                rte.Children = rate.Children;
                                rte.ChildrenAges = rate.ChildrenAges;
                                rte.Net = rate.Net;
                                rte.SellingRate = rate.SellingRate;

                                rte.Offers = rate.Offers;
                                rte.Packaging = rate.Packaging;
                                rte.PaymentType = rate.PaymentType;
                                rte.RateClass = rate.RateClass;
                                rte.RateKey = rate.RateKey;
                                rte.RateType = rate.RateType;
                                rte.Rooms = rate.Rooms;

                                if (!string.IsNullOrEmpty(_searchRequest.Request.MealType))
                                {
                                    // Meal filtering is a substring test. MealType is upper-cased
                                    // with '&' turned into 'AND' and must contain the rate's board
                                    // name; for example, 'Bed & Breakfast' keeps a rate whose
                                    // BoardName is 'BED AND BREAKFAST'.
                                    if (_searchRequest.Request.MealType.ToUpper().Replace("&", "AND").Contains(rate.BoardName.ToUpper()))
                                        _filterdList.Add(rte);
                                }
                                else
                                    _filterdList.Add(rte);
                            }
                        }


                        // One candidate list per requested room, in request order.
                        List<List<Rate>> SeparateRoomList = new List<List<Rate>>();

                        foreach (var RoomStay in roomstays)
                        {
                            // For each room, rates with matching adults and children are grouped
                            // by name, board and rate type, and the cheapest of each group is
                            // kept, priced at the higher of SellingRate and Net, or Net alone
                            // without SellingRate. GuestCounts[0] is compared with adults, and
                            // GuestCounts[1] with children only when there are exactly two
                            // entries. GroupBy keeps groups in order of first appearance, so
                            // Take(1) below takes the first group listed.
                            List<Rate> lstRoomWise = _filterdList.Where(y => Convert.ToInt32(y.Adults) == Convert.ToInt32(RoomStay.GuestCounts[0].Count) && Convert.ToInt32(y.Children) == Convert.ToInt32(RoomStay.GuestCounts.Length == 2 ? RoomStay.GuestCounts[1].Count : "0")).GroupBy(x => new { x.Name, x.BoardName, x.RateType }).Select(g => g.OrderBy(r => (r.SellingRate != null ? ((Convert.ToDecimal(r.SellingRate) > Convert.ToDecimal(r.Net)) ? Convert.ToDecimal(r.SellingRate) : Convert.ToDecimal(r.Net)) : Convert.ToDecimal(r.Net))).First()).ToList();
                            SeparateRoomList.Add(lstRoomWise);
                        }

                        // For one to four rooms only the first entry of each room's list is
                        // joined, so each hotel yields at most one combination. When any room has
                        // no matching rate, the join is empty and the hotel is not added.
                        if (roomstays.Length == 1)
                        {

                            var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable().Take(1)
                                             select new { dt1 }).ToList();
                            SeparateRoomList.Clear();
                            foreach (var set in roomsList)
                            {
                                _filterdList = new List<Rate>();
                                _filterdList.Add(set.dt1);

                                SeparateRoomList.Add(_filterdList);
                            }
                        }
                        if (roomstays.Length == 2)
                        {

                            var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable().Take(1)

                                             from dt2 in SeparateRoomList[1].AsEnumerable().Take(1)
                                             select new { dt1, dt2 }).ToList();
                            SeparateRoomList.Clear();
                            foreach (var set in roomsList)
                            {
                                _filterdList = new List<Rate>();
                                _filterdList.Add(set.dt1);
                                _filterdList.Add(set.dt2);

                                SeparateRoomList.Add(_filterdList);
                            }
                        }
                        if (roomstays.Length == 3)
                        {

                            var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable().Take(1)

                                             from dt2 in SeparateRoomList[1].AsEnumerable().Take(1)
                                             from dt3 in SeparateRoomList[2].AsEnumerable().Take(1)
                                             select new { dt1, dt2, dt3 }).ToList();
                            SeparateRoomList.Clear();
                            foreach (var set in roomsList)
                            {
                                _filterdList = new List<Rate>();
                                _filterdList.Add(set.dt1);
                                _filterdList.Add(set.dt2);
                                _filterdList.Add(set.dt3);

                                SeparateRoomList.Add(_filterdList);
                            }
                        }

                        if (roomstays.Length == 4)
                        {

                            var roomsList = (from RM1 in SeparateRoomList[0].AsEnumerable().Take(1)

                                             from RM2 in SeparateRoomList[1].AsEnumerable().Take(1)
                                             from RM3 in SeparateRoomList[2].AsEnumerable().Take(1)

                                             from RM4 in SeparateRoomList[3].AsEnumerable().Take(1)
                                             select new { RM1, RM2, RM3, RM4 }).ToList();
                            SeparateRoomList.Clear();
                            foreach (var set in roomsList)
                            {
                                // The count check admits only the first combination, and with
                                // Take(1) on each list there is never more than one.
                                if (SeparateRoomList.Count < 1)
                                {
                                    _filterdList = new List<Rate>();
                                    _filterdList.Add(set.RM1);
                                    _filterdList.Add(set.RM2);
                                    _filterdList.Add(set.RM3);
                                    _filterdList.Add(set.RM4);

                                    SeparateRoomList.Add(_filterdList);
                                }
                            }
                        }
                        // Take(1) caps the result at one combination for this hotel.
                        SeparateRoomList = SeparateRoomList.Distinct().ToList<List<Rate>>().Take(1).ToList();

                        foreach (List<Rate> filterdlist in SeparateRoomList)
                        {
                            RoomsType roomtype = new RoomsType();
                            decimal AddCancel = 0;
                            string info = string.Empty;
                            int RoomNo = 0;
                            List<CommonCancelPolicy> objCancellationlst = new List<CommonCancelPolicy>();
                            foreach (var rate in filterdlist)
                            {
                                // The supplier board name is mapped to the engine's board code.
                                // With a MealType set, a rate whose mapped code is not one of its
                                // comma-separated values is skipped entirely and adds nothing to
                                // the total or the cancellation list.
                                boardBasis = MapHotelBoardBasis.GetMappedBoardBasis(rate.BoardName);
                                if (string.IsNullOrEmpty(_searchRequest.Request.MealType) || _searchRequest.Request.MealType.ToUpper().Split(',').Contains(boardBasis))
                                {
                                    // Only master board codes enter the response-wide meal filter,
                                    // while the hotel's own Meals list takes every mapped code;
                                    // both lists use a substring Contains to avoid repeats.
                                    if ((response.Filter.Meals == null || !response.Filter.Meals.Contains(boardBasis)) && MapHotelBoardBasis.IsMasterBoardBasis(boardBasis))
                                        response.Filter.Meals = response.Filter.Meals + ((!string.IsNullOrEmpty(response.Filter.Meals)) ? "," : "") + boardBasis;
                                    if (objHotelInfo.BasicPropertyInfo.Meals == null || !objHotelInfo.BasicPropertyInfo.Meals.Contains(boardBasis))
                                        objHotelInfo.BasicPropertyInfo.Meals = objHotelInfo.BasicPropertyInfo.Meals + ((!string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.Meals)) ? "," : "") + boardBasis;

                                    // Same precedence as in GetRoomTypes: Rooms divides only the
                                    // Net value in the branch without a SellingRate. For example,
                                    // SellingRate 120 with Net 100 adds 120, and SellingRate null
                                    // with Net 300 and Rooms 3 adds 100. The running total is
                                    // converted once, when TotalAmount is set.
                                    ListofSupptotal += Math.Round((rate.SellingRate != null ? ((Convert.ToDecimal(rate.SellingRate) > Convert.ToDecimal(rate.Net)) ? Convert.ToDecimal(rate.SellingRate) : Convert.ToDecimal(rate.Net)) : Convert.ToDecimal(rate.Net) / Convert.ToInt16(rate.Rooms)), 2);
                                    ListofSuppGSTtotal += GSTCommissiontotal;
                                    boardBasis1 += (!string.IsNullOrEmpty(boardBasis1)) ? "," + MapHotelBoardBasis.GetMappedBoardBasis(rate.BoardName) : MapHotelBoardBasis.GetMappedBoardBasis(rate.BoardName);

                                    CancelPenaltiesType objCancelPenalties = new CancelPenaltiesType();
                                    if (rate.CancellationPolicies != null && rate.CancellationPolicies.CancellationPolicy != null)
                                    {
                                        int j = 0;
                                        foreach (CancellationPolicy cnxpolicy in rate.CancellationPolicies.CancellationPolicy)
                                        {
                                            CommonCancelPolicy obj = new CommonCancelPolicy();
                                            // Commas are turned into dots before parsing, so an
                                            // amount '85,40' parses as 85.40 under a culture that
                                            // uses a dot as its decimal separator.
                                            obj.Amount = Math.Round(Convert.ToDecimal(cnxpolicy.Amount.Replace(",", ".")) * ConversionRate, 2);
                                            obj.End = _searchRequest.Request.StayDateRange.Start;
                                            // The penalty starts at the supplier from-date moved
                                            // earlier by the agent's PrePaymentDeadline, but never
                                            // before today. With a deadline of 3, a from-date 10
                                            // days ahead starts 7 days ahead, while a from-date
                                            // tomorrow starts today.
                                            obj.Start = ((Convert.ToDateTime(cnxpolicy.From).AddDays(-_searchRequest.Agent.PrePaymentDeadline) >= DateTime.Now.Date) ? Convert.ToDateTime(cnxpolicy.From).AddDays(-_searchRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date);
                                            obj.Room = RoomNo.ToString();
                                            objCancellationlst.Add(obj);
                                            List<CancelPenaltyType> list = new List<CancelPenaltyType>();
                                            CancelPenaltyType objTemp = new CancelPenaltyType();
                                            objTemp.AmountPercent = new AmountPercentType();
                                            objTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                            if (j == 0)
                                            {
                                                info += "Room" + RoomNo.ToString() + " " + Convert.ToDateTime(cnxpolicy.From).ToString("dd/MM/yyyy") + " Amount " + cnxpolicy.Amount + "<br/>";
                                                RoomNo = RoomNo + 1;
                                                AddCancel += Math.Round(Convert.ToDecimal(cnxpolicy.Amount.Replace(",", ".")) * ConversionRate, 2);
                                                objTemp.AmountPercent.Amount = AddCancel;
                                            }
                                            DateTime dtFrom = Convert.ToDateTime(cnxpolicy.From);
                                            DateTime StartDate = _searchRequest.Request.StayDateRange.Start;
                                            // The deadline helper receives the supplier from-date
                                            // and the later of check-in and that date, and fills a
                                            // fresh list. That list replaces
                                            // objCancelPenalties.CancelPenalties on every pass, so
                                            // only the last policy's result is kept.
                                            CancelPolicy.getCancelPolicyDeadLine(ref objTemp, _searchRequest.Agent, dtFrom, (StartDate < dtFrom) ? dtFrom : StartDate, traceid, "HotelBeds", ref list);

                                            objCancelPenalties.CancelPenalties = list.ToArray();
                                        }
                                    }
                                    else
                                    {
                                        CommonCancelPolicy obj = new CommonCancelPolicy();
                                        // Without supplier policies, the per-room price, with Net
                                        // preferred, counts as a penalty from now, and a default
                                        // policy ending at check-out is used.
                                        obj.Amount = Math.Round(((rate.Net != null ? Convert.ToDecimal(rate.Net) : Convert.ToDecimal(rate.SellingRate)) / Convert.ToInt16(rate.Rooms)) * ConversionRate, 2);
                                        obj.End = _searchRequest.Request.StayDateRange.Start;
                                        obj.Start = DateTime.Now;
                                        obj.Room = RoomNo.ToString();
                                        objCancellationlst.Add(obj); //No cancellation Policy then take entire amount
                                        CancelPolicy.getDefaultCancelPolicy(ref objCancelPenalties, _searchRequest.Request.StayDateRange.End);
                                    }
                                    // When penalties already exist for this combination, the new
                                    // array replaces them, so the last rate processed decides the
                                    // final penalties.
                                    if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length != 0)
                                        roomtype.CancelPolicies.CancelPenalties = objCancelPenalties.CancelPenalties.ToArray();
                                    else
                                        roomtype.CancelPolicies = objCancelPenalties;
                                    RoomNo = RoomNo + 1;
                                }
                            }

                            // Each non-empty mapped board code of the chosen rates is added once
                            // to the hotel's BedType list.
                            for (int i = 0; i < boardBasis1.Split(',').Length; i++)
                            {
                                if (boardBasis1.Split(',')[i] != string.Empty)
                                {
                                    string bedType = boardBasis1.Split(',')[i];
                                    if (objHotelInfo.BasicPropertyInfo.BedType == null || !objHotelInfo.BasicPropertyInfo.BedType.Contains(bedType))
                                        objHotelInfo.BasicPropertyInfo.BedType = objHotelInfo.BasicPropertyInfo.BedType + ((!string.IsNullOrEmpty(objHotelInfo.BasicPropertyInfo.BedType)) ? "," : "") + bedType;
                                }
                            }

                            // A hotel is added only with a positive total; a zero total, for
                            // example after every rate was skipped by the meal check, leaves it
                            // out and ParseCount unchanged.
                            if (ListofSupptotal > 0)
                            {
                                objHotelInfo.TotalAmount = Math.Round(ListofSupptotal * ConversionRate, 2);
                                if (ListofSuppGSTtotal > 0)
                                    objHotelInfo.OriginalAmount = Math.Round(objHotelInfo.TotalAmount - ListofSuppGSTtotal * ConversionRate, 2);
                                ParseCount = ParseCount + 1;
                                // Any penalty already in force today with a non-zero amount makes
                                // the hotel Non Refundable; otherwise the label shows the day
                                // before the first entry's start.
                                List<CommonCancelPolicy> objfilteredcancellationlst = objCancellationlst.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != decimal.Zero).ToList();
                                if (objfilteredcancellationlst.Count > 0)
                                {
                                    objHotelInfo.BasicPropertyInfo.CnxPolicy = "Non Refundable";
                                }
                                else
                                {
                                    // Example: if the first entry starts on the 20th of a month,
                                    // the label reads 'Free CXL until' the 19th in dd/MM/yyyy
                                    // form.
                                    List<DateTime> cnclDate = objCancellationlst.Select(o => o.Start.AddDays(-1)).Distinct().ToList();
                                    objHotelInfo.BasicPropertyInfo.CnxPolicy = "Free CXL until " + cnclDate[0].ToString("dd/MM/yyyy");
                                }
                                response.HotelStays.Add(objHotelInfo);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.Search.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
        }

        /// <summary>
        /// Builds the serialized room list for one hotel from an availability response wrapped in
        /// HotelResults. hotelId is split on '|': the second part must equal the supplier hotel
        /// code, the first is the local hotel id used for static data, and a third part, when
        /// present, is passed as GetRoomTypes' meal parameter. Text without the wrapper or hotels
        /// element yields a serialized session-expired error, and any exception yields a serialized
        /// error message.
        /// </summary>
        private string GetRoomRS(string pPriceRS, string hotelId)
        {
            string pRooms = string.Empty;

            try
            {
                string[] hotelIds = hotelId.Split('|');

                string searchTraceId = string.Empty;
                if (hotelId.Split('|').Count() > 2)
                {
                    searchTraceId = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                }

                HotelRoomRS objresult = new HotelRoomRS();

                List<RoomsType> lstrooms = new List<RoomsType>();
                BasicAmenity RoomAmenities = new BasicAmenity();
                string OtherAmenities = string.Empty;

                XmlDocument xmlresult = new XmlDocument();
                xmlresult.LoadXml(pPriceRS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("schemaLocation=\"http://www.hotelbeds.com/schemas/messages\"", ""));

                objresult.EchoToken = _searchRequest.EchoToken;
                objresult.TransactionIdentifier = traceid;
                objresult.TimeStamp = DateTime.Now;
                objresult.SourceId = (int)HotelSource.HotelBeds;

                // The absolute path needs the HotelResults root, which Search and Price both add
                // before saving.
                XmlNode rootNode = xmlresult.SelectSingleNode("/HotelResults/availabilityRS/hotels");

                if (rootNode != null)
                {
                    // '//hotel' searches the whole document, not just rootNode, so in a multi-city
                    // response the hotels of every availabilityRS are checked.
                    foreach (XmlNode hotel in rootNode.SelectNodes("//hotel"))
                    {
                        // Only hotels whose code equals the second pipe part are processed; if
                        // more than one matches, the last one processed sets pRooms.
                        if (hotel.Attributes["code"].InnerText == hotelIds[1])
                        {
                            if (_searchRequest.GeneralInfo.RequestedCurrency.ToUpper() != hotel.Attributes["currency"].InnerText.ToUpper())
                                ConversionRate = _searchRequest.CurrencyConversion.Where(x => x.FromCurrency == (hotel.Attributes["currency"].InnerText.ToUpper())).FirstOrDefault().CurrentConversionFactor;

                            objresult.HotelCode = hotel.Attributes["code"].InnerText;

                            HotelStaticData hsd = new HotelStaticData();
                            hsd.GTHotelId = hotelIds[0];
                            // Static data for this single hotel replaces the dsHotelData on the
                            // shared request.
                            _searchRequest.dsHotelData = hsd.GetHotelDetailByGTHotelId();
                            if (_searchRequest.dsHotelData != null)
                                HotelProperty.GetHotelData(ref objresult, _searchRequest.dsHotelData, ref RoomAmenities, ref OtherAmenities);
                            HotelProperty.GetCityInfo(ref objresult, _searchRequest.Request.HotelCity);

                            XmlNode tempNode = hotel.Attributes["name"];

                            if (tempNode != null && string.IsNullOrEmpty(objresult.HotelName))
                                objresult.HotelName = tempNode.InnerText;
                            if (hotel.Attributes["categoryName"] != null && string.IsNullOrEmpty(objresult.StarRating))
                                objresult.StarRating = HotelProperty.GetStarRating(hotel.Attributes["categoryName"].InnerText.Replace("SUPERIOR", "").Replace("*", "").Replace("STARS", "").Replace("STAR", "").Replace("KEYS", "").Replace("KEY", "").Replace("  AND A HALF", ".5").Replace("LUXURY", "").Replace("APARTHOTEL", "").Trim());
                            objresult.GTCityId = _searchRequest.Request.HotelCity.GTCityId;
                            objresult.CountryCode = _searchRequest.Request.HotelCity.CountryCode;
                            if (string.IsNullOrEmpty(objresult.CityName) && hotel.Attributes["destinationName"] != null)
                                objresult.CityName = hotel.Attributes["destinationName"].InnerText;
                            if (string.IsNullOrEmpty(objresult.Latitude) && hotel.Attributes["latitude"] != null)
                                objresult.Latitude = hotel.Attributes["latitude"].InnerText;
                            if (string.IsNullOrEmpty(objresult.Longitude) && hotel.Attributes["longitude"] != null)
                                objresult.Longitude = hotel.Attributes["longitude"].InnerText;

                            HotelProperty.GetCityInfo(ref objresult, _searchRequest.Request.HotelCity);
                            
                            List<RoomStayCandidatesType> roomstays = _searchRequest.Request.Rooms.ToList();

                            lstrooms = new List<RoomsType>();
                            // Adds this hotel's priced combinations to lstrooms. SourceId was set
                            // above because GetRoomTypes appends it to every RoomTypeCode.
                            GetRoomTypes(hotel, ref lstrooms, ref RoomAmenities, ref OtherAmenities, roomstays.ToArray(), searchTraceId, objresult.SourceId);
                            
                            // Entries with equal TotalPrice and RoomType collapse to the first
                            // one; for example, two combinations with the same room names at
                            // 240.00 keep only the one listed first.
                            lstrooms = lstrooms.GroupBy(o => new { o.TotalPrice, o.RoomType }).Select(p => p.FirstOrDefault()).ToList().Distinct().ToList();

                            objresult.RoomTypes = lstrooms.ToArray();                            
                            pRooms = Common.Serialize(objresult);
                        }
                    }
                }
                else
                {
                    // A missing hotels element is reported as an expired session, because the
                    // saved or fresh response is the only data this method reads.
                    pRooms = Audit.SerializeError("Sorry! Session Expired.", traceid);
                }
            }
            catch (Exception ex)
            {
                pRooms = Audit.SerializeError(ex.Message, traceid);
                Audit.Add(traceid, EventType.PriceRQRS.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
            return pRooms;
        }
        
        private void GetTotalRooms(XmlNode hotel, ref List<RoomsType> listRoomType, ref BasicAmenity RoomAmenities, ref string OtherAmenities, RoomStayCandidatesType[] Rooms)
        {
            List<string> RoomType = new List<string>();
            List<string> BoardBasis = new List<string>();
            RoomsType roomtype = new RoomsType();
            XmlNodeList listconcepts = hotel.SelectNodes("rooms/room");
            foreach (XmlNode room in listconcepts)
            {
                XmlNodeList listrates = room.SelectNodes("rates/rate[@adults='" + Rooms[0].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[0].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[0].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']");
                foreach (XmlNode bases in listrates)
                {
                    for (int i = 0; i <= (_searchRequest.Request.Rooms.Count() > 1 ? listconcepts.Count - 1 : 0); i++)
                    {
                        for (int j = 0; j <= LastMatchingRateIndex(Rooms, listconcepts, i, 1); j++)
                        {
                            for (int k = 0; k <= LastMatchingRateIndex(Rooms, listconcepts, i, 2); k++)
                            {
                                for (int l = 0; l <= LastMatchingRateIndex(Rooms, listconcepts, i, 3); l++)
                                {
                                    roomtype = new RoomsType();
                                    RoomType = new List<string>();
                                    BoardBasis = new List<string>();
                                    if (_searchRequest.Request.Rooms.Count() > 1)
                                    {
                                        if (listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[1].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[1].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[1].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']") == null || listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[1].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[1].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[1].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']").Count == 0) continue;
                                        if (_searchRequest.Request.Rooms.Count() > 2 && (listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[2].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[2].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[2].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']") == null || listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[2].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[2].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[2].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']").Count == 0)) continue;
                                        if (_searchRequest.Request.Rooms.Count() > 3 && (listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[3].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[3].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[3].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']") == null || listconcepts.Item(i).SelectNodes("rates/rate[@adults='" + Rooms[3].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[3].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[3].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']").Count == 0)) continue;
                                    }



                                    listRoomType.Add(roomtype);
                                }
                            }
                        }
                    }
                }
            }
        }
        private string GetRoomsAll(string pPriceRS, string hotelId, HotelSearchRQ pSearchRequest)
        {
            string pRooms = string.Empty;
            try
            {
                string[] hotelIds = hotelId.Split('|');
                string searchTraceId = string.Empty;
                HotelRoomRS objresult = new HotelRoomRS();
                List<RoomsType> lstrooms = new List<RoomsType>();
                BasicAmenity RoomAmenities = new BasicAmenity();
                string OtherAmenities = string.Empty;

                if (hotelId.Split('|').Count() > 2)
                {
                    searchTraceId = !string.IsNullOrEmpty(hotelId.Split('|')[2]) ? hotelId.Split('|')[2] : "";
                }

                XmlDocument xmlresult = new XmlDocument();
                xmlresult.LoadXml(pPriceRS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("schemaLocation=\"http://www.hotelbeds.com/schemas/messages\"", ""));

                XmlNode rootNode = xmlresult.SelectSingleNode("/HotelResults/availabilityRS/hotels");
                if (rootNode != null)
                {
                    foreach (XmlNode hotel in rootNode.SelectNodes("//hotel"))
                    {
                        if (hotel.Attributes["code"].InnerText == pSearchRequest.Request.HotelCity.HotelBedsHC.TrimStart(',').TrimEnd(','))
                        {
                            lstrooms = new List<RoomsType>();
                            RoomStayCandidatesType[] roomstays = _searchRequest.Request.Rooms;
                            GetRoomTypes(hotel, ref lstrooms, ref RoomAmenities, ref OtherAmenities, roomstays, searchTraceId, objresult.SourceId);
                            lstrooms = lstrooms.GroupBy(o => new { o.TotalPrice, o.RoomType }).Select(p => p.FirstOrDefault()).ToList().Distinct().ToList();
                            objresult.RoomTypes = lstrooms.ToArray();
                            pRooms = Common.Serialize<HotelRoomRS>(objresult);
                        }
                    }
                }
                else
                {
                    pRooms = Audit.SerializeError("Sorry! Session Expired.", traceid);
                }
            }
            catch (Exception ex)
            {
                pRooms = Audit.SerializeError(ex.Message, traceid);
                Audit.Add(traceid, EventType.PriceRQRS.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
            return pRooms;
        }
        /// <summary>
        /// Turns one hotel node into priced room combinations appended to listRoomType. Rates,
        /// filtered by the meal argument, are matched to each requested room by occupancy, every
        /// cross-combination across rooms is built, and only combinations whose rooms share name,
        /// board and rate type are kept. For each one it builds the joined room text, the rate-key
        /// code with an encoded tail, the total, the cancellation windows and a label, then
        /// converts the total. An exception is audited and stops the remaining combinations.
        /// </summary>
        private void GetRoomTypes(XmlNode hotel, ref List<RoomsType> listRoomType, ref BasicAmenity RoomAmenities, ref string OtherAmenities, RoomStayCandidatesType[] Rooms, string meal, int SourceId)
        {
            List<string> RoomType = new List<string>();
            List<string> BoardBasis = new List<string>();
            SerializeDeserialize<Hotel> des = new SerializeDeserialize<Hotel>();
            Hotel htl = des.DeserializeData(hotel.OuterXml);
            List<Rate> _filterdList = new List<Rate>();

            try
            {
                foreach (var room in htl.Rooms.Room)
                {
                    foreach (var rate in room.Rates.Rate)
                    {
                        Rate rte = new Rate();
                        rte.Currency = htl.Currency;
                        rte.Name = room.Name;
                        rte.Adults = rate.Adults;
                        rte.Allotment = rate.Allotment;
                        rte.BoardCode = rate.BoardCode;
                        rte.BoardName = rate.BoardName;
                        CancellationPolicies polices = new CancellationPolicies();
                        if (rate.CancellationPolicies != null)
                            polices.CancellationPolicy = rate.CancellationPolicies.CancellationPolicy;
                        rte.CancellationPolicies = polices;
                        rte.Children = rate.Children;
                        rte.ChildrenAges = rate.ChildrenAges;
                        rte.Net = rate.Net;
                        rte.SellingRate = rate.SellingRate;
                        rte.Rooms = rate.Rooms;
                        rte.Offers = rate.Offers;
                        rte.Packaging = rate.Packaging;
                        rte.PaymentType = rate.PaymentType;
                        rte.RateClass = rate.RateClass;
                        rte.RateKey = rate.RateKey;
                        rte.RateType = rate.RateType;

                        // Here the meal argument is the third pipe part of the hotel id from
                        // GetRoomRS, tested with the same substring rule as in GetSearchRS.
                        if (!string.IsNullOrEmpty(meal))
                        {
                            if (meal.ToUpper().Replace("&", "AND").Contains(rate.BoardName.ToUpper()))
                                _filterdList.Add(rte);
                        }
                        else
                            _filterdList.Add(rte);
                    }

                }
                List<List<Rate>> SeparateRoomList = new List<List<Rate>>();

                foreach (var RoomStay in Rooms)
                {
                    // Rates are ordered cheapest first, at the higher of SellingRate and Net,
                    // before the occupancy filter, so each room's list and the combinations built
                    // from it begin with the cheapest rates.
                    List<Rate> filterRates = _filterdList
                        .AsEnumerable()
                        .ToList()
                        .OrderBy(o => Convert.ToDecimal(o.SellingRate != null ? (Convert.ToDecimal(o.SellingRate) > Convert.ToDecimal(o.Net)) ? o.SellingRate : o.Net : o.Net))
                        .ToList()
                        .Where(y => Convert.ToInt32(y.Adults) == Convert.ToInt32(RoomStay.GuestCounts[0].Count) && Convert.ToInt32(y.Children) == Convert.ToInt32(RoomStay.GuestCounts.Length == 2 ? RoomStay.GuestCounts[1].Count : "0"))
                        .ToList();

                    SeparateRoomList.Add(filterRates);
                }

                // Unlike GetSearchRS, every matching rate is kept, so the number of combinations
                // is the product of the list sizes; three rooms with six matching rates each give
                // 216 combinations before the same-room check.
                if (Rooms.Length == 1)
                {
                    var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable()
                                     select new { dt1 }).ToList();
                    SeparateRoomList.Clear();
                    foreach (var set in roomsList)
                    {
                        _filterdList = new List<Rate>();
                        _filterdList.Add(set.dt1);
                        SeparateRoomList.Add(_filterdList);
                    }
                }
                if (Rooms.Length == 2)
                {
                    var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable()
                                     from dt2 in SeparateRoomList[1].AsEnumerable()
                                     select new { dt1, dt2 }).ToList();
                    SeparateRoomList.Clear();
                    foreach (var set in roomsList)
                    {
                        _filterdList = new List<Rate>();
                        _filterdList.Add(set.dt1);
                        _filterdList.Add(set.dt2);
                        SeparateRoomList.Add(_filterdList);
                    }
                }
                if (Rooms.Length == 3)
                {
                    var roomsList = (from dt1 in SeparateRoomList[0].AsEnumerable()
                                     from dt2 in SeparateRoomList[1].AsEnumerable()
                                     from dt3 in SeparateRoomList[2].AsEnumerable()
                                     select new { dt1, dt2, dt3 }).ToList();
                    SeparateRoomList.Clear();
                    foreach (var set in roomsList)
                    {
                        _filterdList = new List<Rate>();
                        _filterdList.Add(set.dt1);
                        _filterdList.Add(set.dt2);
                        _filterdList.Add(set.dt3);
                        SeparateRoomList.Add(_filterdList);
                    }
                }

                if (Rooms.Length == 4)
                {
                    var roomsList2 = (from RM1 in SeparateRoomList[0].AsEnumerable()
                                      from RM2 in SeparateRoomList[1].AsEnumerable()
                                      from RM3 in SeparateRoomList[2].AsEnumerable()
                                      from RM4 in SeparateRoomList[3].AsEnumerable()
                                      select new { RM1, RM2, RM3, RM4 }).ToList();
                    SeparateRoomList.Clear();
                    foreach (var set in roomsList2)
                    {
                        _filterdList = new List<Rate>();
                        _filterdList.Add(set.RM1);
                        _filterdList.Add(set.RM2);
                        _filterdList.Add(set.RM3);
                        _filterdList.Add(set.RM4);
                        SeparateRoomList.Add(_filterdList);
                    }
                }

                SeparateRoomList = SeparateRoomList.Distinct().ToList<List<Rate>>();

                foreach (List<Rate> filterdlist in SeparateRoomList)
                {
                    // A combination is kept only when every room has the same room name, board and
                    // rate type; two rooms with the same name but different boards are dropped.
                    if (!IsSameRoomCombination(filterdlist)) continue;

                    RoomsType roomtype = new RoomsType();
                    decimal AddCancel = 0;
                    string info = string.Empty;
                    int RoomNo = 0;
                    List<CommonCancelPolicy> objCancellationlst = new List<CommonCancelPolicy>();

                    foreach (var rate in filterdlist)
                    {
                        // A rate type of RECHECK, in any letter case, sets Status to CheckRates
                        // and CheckCNX on the combination and leaves CheckRatesMandatory false.
                        if (rate.RateType.ToUpper() == "RECHECK")
                        {
                            roomtype.Status = "CheckRates";
                            roomtype.CheckCNX = true;
                            roomtype.CheckRatesMandatory = false;
                        }
                        // Room names are joined with '^' in request order; GetHotelRoomInfo later
                        // turns the split list into display text.
                        roomtype.RoomType = roomtype.RoomType + (string.IsNullOrEmpty(roomtype.RoomType) ? "" : "^") + rate.Name;

                        //get offers
                        if (rate.Offers != null)
                        {
                            foreach (var offer in rate.Offers.Offer)
                            {
                                if (offer != null)
                                {
                                    // Each offer text is added once, separated by <br/>.
                                    string offerNew = offer.Name + (!string.IsNullOrEmpty(offer.Amount) ? " Amount: " + offer.Amount : "");
                                    if (string.IsNullOrEmpty(roomtype.Offer) || !(roomtype.Offer.Contains(offerNew)))
                                        roomtype.Offer = roomtype.Offer + (string.IsNullOrEmpty(roomtype.Offer) ? "" : "<br/>") + offerNew;
                                }
                            }
                        }

                        roomtype.BoardBasis = roomtype.BoardBasis + (string.IsNullOrEmpty(roomtype.BoardBasis) ? "" : ",") + rate.BoardName;

                        // Rate keys are joined with '^', and any '|' inside a key becomes '$' so
                        // it cannot clash with the '|' fields appended later. CheckRatesRQ and
                        // GetBookingRQ undo this by splitting on '^', cutting at the first '|' and
                        // turning '$' back into '|'.
                        roomtype.RoomTypeCode = roomtype.RoomTypeCode + (!string.IsNullOrEmpty(roomtype.RoomTypeCode) ? "^" : "") + rate.RateKey.Replace("|", "$");
                        // Operator precedence matters here: the division by Rooms applies only to
                        // Net, and only when SellingRate is null. For example, SellingRate 320
                        // with Net 300 and Rooms 2 adds 320, while SellingRate null with Net 300
                        // and Rooms 2 adds 150. The sum stays in the supplier currency until its
                        // conversion, after it is encoded into RoomTypeCode.
                        roomtype.TotalPrice = roomtype.TotalPrice + (Math.Round((rate.SellingRate != null ? ((Convert.ToDecimal(rate.SellingRate) > Convert.ToDecimal(rate.Net)) ? Convert.ToDecimal(rate.SellingRate) : Convert.ToDecimal(rate.Net)) : Convert.ToDecimal(rate.Net) / Convert.ToInt16(rate.Rooms)), 2));

                        CancelPenaltiesType objCancelPenalties = new CancelPenaltiesType();
                        if (rate.CancellationPolicies != null && rate.CancellationPolicies.CancellationPolicy != null)
                        {
                            int j = 0;
                            foreach (CancellationPolicy cnxpolicy in rate.CancellationPolicies.CancellationPolicy)
                            {
                                CommonCancelPolicy obj = new CommonCancelPolicy();
                                // Each policy amount is divided by the rate's room count and
                                // converted. End is check-in moved back by PrePaymentDeadline, and
                                // Start is the from-date moved back the same way but not earlier
                                // than today.
                                obj.Amount = Math.Round(Convert.ToDecimal(cnxpolicy.Amount.Replace(",", ".")) / (Convert.ToInt16(rate.Rooms)) * ConversionRate, 2);
                                obj.End = _searchRequest.Request.StayDateRange.Start.AddDays(-_searchRequest.Agent.PrePaymentDeadline);
                                obj.Start = (((Convert.ToDateTime(cnxpolicy.From).AddDays(-_searchRequest.Agent.PrePaymentDeadline)).Date >= DateTime.Now.Date) ? Convert.ToDateTime(cnxpolicy.From).AddDays(-_searchRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date);
                                obj.Room = RoomNo.ToString();
                                objCancellationlst.Add(obj);
                                List<CancelPenaltyType> list = new List<CancelPenaltyType>();
                                CancelPenaltyType objTemp = new CancelPenaltyType();
                                objTemp.AmountPercent = new AmountPercentType();
                                objTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;

                                // Only the first policy of each rate adds to info and AddCancel. j
                                // is then raised, so later policies of the same rate skip this
                                // block and their template carries no amount set here.
                                if (j == 0)
                                {
                                    info += "Room" + RoomNo.ToString() + " " + Convert.ToDateTime(cnxpolicy.From).ToString("dd/MM/yyyy") + " Amount " + cnxpolicy.Amount + " ";
                                    RoomNo = RoomNo + 1;
                                    AddCancel += Math.Round(Convert.ToDecimal(cnxpolicy.Amount.Replace(",", ".")) * ConversionRate, 2);
                                    objTemp.AmountPercent.Amount = AddCancel;
                                    j = j + 1;
                                }
                                // As in GetSearchRS, the helper fills a fresh list on each pass
                                // and the last policy's list becomes this rate's penalties.
                                CancelPolicy.getCancelPolicyDeadLine(ref objTemp, _searchRequest.Agent, Convert.ToDateTime(cnxpolicy.From), (_searchRequest.Request.StayDateRange.Start < Convert.ToDateTime(cnxpolicy.From)) ? Convert.ToDateTime(cnxpolicy.From) : _searchRequest.Request.StayDateRange.Start, traceid, "HotelBeds", ref list);
                                objCancelPenalties.CancelPenalties = list.ToArray();
                            }
                        }
                        else
                        {
                            CommonCancelPolicy obj = new CommonCancelPolicy();
                            obj.Amount = Math.Round(((rate.Net != null ? Convert.ToDecimal(rate.Net) : Convert.ToDecimal(rate.SellingRate)) / Convert.ToInt16(rate.Rooms)) * ConversionRate, 2);
                            obj.End = _searchRequest.Request.StayDateRange.Start;
                            obj.Start = DateTime.Now;
                            obj.Room = RoomNo.ToString();
                            objCancellationlst.Add(obj); //No cancellation Policy then take entire amount
                            CancelPolicy.getDefaultCancelPolicy(ref objCancelPenalties, _searchRequest.Request.StayDateRange.End);
                        }
                        // A later rate's penalties replace any set by an earlier rate of the same
                        // combination.
                        if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length != 0)
                            roomtype.CancelPolicies.CancelPenalties = objCancelPenalties.CancelPenalties.ToArray();
                        else
                            roomtype.CancelPolicies = objCancelPenalties;
                        RoomNo = RoomNo + 1;
                    }

                    // True for any request with rooms; the joined room names and boards are split
                    // back into lists for formatting.
                    if (_searchRequest.Request.Rooms.Count() >= 1)
                    {
                        RoomType = roomtype.RoomType.Split('^').ToList();
                        BoardBasis = roomtype.BoardBasis.Split(',').ToList();

                        // FilterMealType is set only when every room's board contains the first
                        // room's board text. For example, boards X and X map X, while X and Y
                        // leave it unset.
                        if (BoardBasis.All(x => x.Contains(roomtype.BoardBasis.Split(',')[0])))
                            roomtype.FilterMealType = MapHotelBoardBasis.GetMappedBoardBasis(roomtype.BoardBasis.Split(',')[0].ToUpper());

                        roomtype.RoomType = HotelRoomsInfo.GetHotelRoomInfo(RoomType);
                        roomtype.BoardBasis = HotelRoomsInfo.GetHotelRoomInfo(BoardBasis);
                    }
                    roomtype.RoomAmenities = RoomAmenities;
                    roomtype.OtherFacilities = OtherAmenities;
                    // These are penalties already in force today with a non-zero amount. Any such
                    // entry makes the combination Non Refundable below.
                    List<CommonCancelPolicy> objfilteredcancellationlst = objCancellationlst.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != decimal.Zero).ToList();
                    List<CancelPenaltyType> lstcanceldate= new List<CancelPenaltyType>();
                    List<String> Datelist = new List<string>();
                    
                    // Each policy's start and end dates form a 'start_end' key, written with the
                    // current culture's date format and parsed back with Convert.ToDateTime below.
                    // These keys are the candidate windows.
                    for (int i = 0; i < objCancellationlst.Count; i++)
                    {
                        string objCancel = objCancellationlst[i].Start.Date.ToString() + "_" + objCancellationlst[i].End.Date.ToString();
                        Datelist.Add(objCancel);
                    }
                    if (objfilteredcancellationlst.Count == 0)
                    {
                        // When no charge applies yet, a zero-amount free period runs from today to
                        // the day before the earliest penalty start. It is later removed with the
                        // other zero amounts.
                        List<DateTime> LeadDateList = objCancellationlst.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                        // LeadDateList[0] is the earliest penalty start because the list is sorted
                        // before Distinct.
                        if (LeadDateList[0].Date > (DateTime.Now).Date)
                        {
                            CancelPenaltyType objCancelPenalty1 = new CancelPenaltyType();
                            objCancelPenalty1.AmountPercent = new AmountPercentType();
                            objCancelPenalty1.AmountPercent.Amount = 0;
                            objCancelPenalty1.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                            objCancelPenalty1.Start = DateTime.Now.Date;
                            objCancelPenalty1.End = LeadDateList[0].Date.AddDays(-1);
                            lstcanceldate.Add(objCancelPenalty1);
                        }
                    }
                    Datelist = Datelist.Distinct().ToList();
                    for (int i = 0; i < Datelist.Count; i++)
                    {
                        // A window is kept only when the number of policies covering it equals the
                        // number of requested rooms, and its amount is their sum. For example, two
                        // rooms with penalties of 50 and 70 over the same dates give one window of
                        // 120.
                        List<CommonCancelPolicy> getTotalCancelPolicy = objCancellationlst.Where(o => o.Start.Date <= Convert.ToDateTime(Datelist[i].Split('_')[0]).Date && o.End.Date >= Convert.ToDateTime(Datelist[i].Split('_')[1]).Date).ToList();
                        if (Rooms.Length == getTotalCancelPolicy.Count)
                        {
                            CancelPenaltyType objCancelPenalty1 = new CancelPenaltyType();
                            objCancelPenalty1.AmountPercent = new AmountPercentType();
                            objCancelPenalty1.AmountPercent.Amount = getTotalCancelPolicy.Sum(o => o.Amount);
                            objCancelPenalty1.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                            objCancelPenalty1.Start = Convert.ToDateTime(Datelist[i].Split('_')[0]).Date;
                            objCancelPenalty1.End = Convert.ToDateTime(Datelist[i].Split('_')[1]).Date;
                            lstcanceldate.Add(objCancelPenalty1);
                        }
                    }
                    // Windows are ordered by start date before the label text is built.
                    lstcanceldate = lstcanceldate.OrderBy(o => o.Start).Distinct().ToList();
                    info = string.Empty;
                    for (int j = 0; j < lstcanceldate.Count; j++)
                    {
                        // With a penalty already in force and exactly one window, that window is
                        // rebuilt to start today and end at the end date of the first date key.
                        if (objfilteredcancellationlst.Count > 0 && lstcanceldate.Count == 1)
                        {
                            CancelPenaltyType objCancelPenalty = new CancelPenaltyType();
                            objCancelPenalty.AmountPercent = new AmountPercentType();
                            objCancelPenalty.AmountPercent.Amount = lstcanceldate[0].AmountPercent.Amount;
                            objCancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                            objCancelPenalty.Start = DateTime.Now.Date;
                            objCancelPenalty.End = Convert.ToDateTime(Datelist[j].Split('_')[1]).Date;
                            lstcanceldate.Clear();
                            lstcanceldate.Add(objCancelPenalty);
                        }
                        info = info + ' ' + lstcanceldate[j].Start.Date.ToString("dd/MM/yyyy") + " - " + lstcanceldate[j].End.Date.ToString("dd/MM/yyyy") + " - " + lstcanceldate[j].AmountPercent.Amount.ToString() + " ";
                    }


                    // cnclddt becomes today for a non-refundable combination and the day before
                    // the first policy start otherwise, and it goes into the encoded tail below.
                    DateTime cnclddt = new DateTime();
                    if (objfilteredcancellationlst.Count > 0)
                    {
                        roomtype.CnxPolicy = "Non Refundable";
                        cnclddt = (DateTime.Now).Date;
                    }
                    else
                    {
                        // Takes the first entry in list order, not the sorted earliest date used
                        // for the free period above.
                        List<DateTime> cnclDate = objCancellationlst.Select(o => o.Start).Distinct().ToList();
                        cnclddt = cnclDate[0];
                        cnclddt = cnclddt.AddDays(-1);
                        roomtype.CnxPolicy = "Free CXL until " + cnclddt.ToString("dd/MM/yyyy");
                    }

                    // The encoded tail carries the total, the supplier currency and the
                    // free-cancellation date, in the form total|currency|yyyy-MM-dd. It is built
                    // before the conversion below, so the total here is still the unconverted supplier
                    // amount, not the figure shown to the agent.
                    string CNX = "|" + EncryptInfo(Convert.ToString(roomtype.TotalPrice), filterdlist[0].Currency, cnclddt.Date);
                    // RoomTypeCode becomes the '^'-joined keys, then '|SourceId|' and the encoded
                    // tail, so the rate keys always stay before the first '|'.
                    roomtype.RoomTypeCode = roomtype.RoomTypeCode + "|" + SourceId.ToString() + (CNX);
                    // Conversion happens after the total is encoded into RoomTypeCode. Moving this
                    // line above the encoding would change the encoded amount.
                    roomtype.TotalPrice = Math.Round(roomtype.TotalPrice * ConversionRate, 2);


                    CancelPenaltiesType ObjCnx = new CancelPenaltiesType();
                    if (lstcanceldate != null && lstcanceldate.Count > 0)
                    {
                        // Zero-amount windows, including the free period added above, are dropped.
                        // The default policy is used only when no window was found at all, so a
                        // list holding only the free period ends as an empty penalty array.
                        lstcanceldate = lstcanceldate.Where(o => o.AmountPercent.Amount != decimal.Zero).ToList();
                        ObjCnx.CancelPenalties = lstcanceldate.ToArray();
                    }
                    else
                        CancelPolicy.getDefaultCancelPolicy(ref ObjCnx, _searchRequest.Request.StayDateRange.End);
                    var objlst = ObjCnx.CancelPenalties.Where(x => x.AmountPercent != null).ToList();
                    // Every remaining penalty is overwritten with the full converted room total,
                    // and its start is moved one day earlier. The per-window sums built above
                    // therefore affect only which windows survive, not the amounts shown.
                    objlst.ForEach(x => { x.AmountPercent.Amount = roomtype.TotalPrice; x.Start = x.Start.AddDays(-1); });
                    // The window-based penalties replace whatever the per-rate loop stored on the
                    // combination.
                    if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length != 0)
                        roomtype.CancelPolicies.CancelPenalties = ObjCnx.CancelPenalties.ToArray();
                    else
                        roomtype.CancelPolicies = ObjCnx;
                    listRoomType.Add(roomtype);
                }
            }
            catch (Exception ex)
            {
                Audit.Add(traceid, EventType.PriceRQRS.ToString(), ex.Message, ex.ToString(), "HotelBeds", false, "", "");
            }
        }
        /// <summary>
        /// Returns false for a null or empty list. Otherwise it is true only when all rates equal
        /// the first in Name, BoardName and RateType by ordinal string equality, so a one-rate list
        /// is always true.
        /// </summary>
        private bool IsSameRoomCombination(List<Rate> rooms)
        {
            if (rooms == null || rooms.Count == 0)
                return false;

            string roomName = rooms[0].Name;
            string boardBasis = rooms[0].BoardName;
            string roomType = rooms[0].RateType;

            return rooms.All(r => r.Name == roomName && r.BoardName == boardBasis && r.RateType == roomType);
        }
        private void GetRoomType(ref RoomsType roomtype, XmlNode room, XmlNode bases, string Currency)
        {
            roomtype.RoomType = roomtype.RoomType + (string.IsNullOrEmpty(roomtype.RoomType) ? "" : "^") + room.Attributes["name"].InnerText;
            XmlNodeList listofferbasis = room.SelectNodes("offers/offer");
            if (listofferbasis.Count > 0)
            {
                foreach (XmlNode offer in listofferbasis)
                {
                    string objResult = offer.Attributes["name"].InnerText + (!string.IsNullOrEmpty(offer.Attributes["amount"].InnerText) ? " Amount: " + offer.Attributes["amount"].InnerText : "");
                    if (string.IsNullOrEmpty(roomtype.Offer) || !(roomtype.Offer.Contains(objResult)))
                        roomtype.Offer = roomtype.Offer + (string.IsNullOrEmpty(roomtype.Offer) ? "" : "<br/>") + objResult;
                }
            }
            string info = "|" + GetInfo(Convert.ToString((bases.Attributes["net"] != null ? Convert.ToDecimal(bases.Attributes["net"].Value) : Convert.ToDecimal(bases.Attributes["sellingRate"].Value)) / Convert.ToInt16(bases.Attributes["rooms"].Value)), Currency, bases.SelectNodes("cancellationPolicies/cancellationPolicy"));
            roomtype.BoardBasis = roomtype.BoardBasis + (string.IsNullOrEmpty(roomtype.BoardBasis) ? "" : ",") + bases.Attributes["boardName"].InnerText;
            roomtype.RoomTypeCode = roomtype.RoomTypeCode + (!string.IsNullOrEmpty(roomtype.RoomTypeCode) ? "^" : "") + bases.Attributes["rateKey"].InnerText.Replace("|", "$") + info;
            roomtype.TotalPrice = roomtype.TotalPrice + (Math.Round((bases.Attributes["net"] != null ? Convert.ToDecimal(bases.Attributes["net"].Value) : Convert.ToDecimal(bases.Attributes["sellingRate"].Value)) / Convert.ToInt16(bases.Attributes["rooms"].Value) * ConversionRate, 2));
            CancelPenaltiesType objCancelPenalties = new CancelPenaltiesType();
            XmlNodeList listCancelPolicy = bases.SelectNodes("cancellationPolicies/cancellationPolicy");
            if (listCancelPolicy != null && listCancelPolicy.Count > 0)
            {
                List<CancelPenaltyType> list = new List<CancelPenaltyType>();
                foreach (XmlNode cancelpolicy in listCancelPolicy)
                {
                    CancelPenaltyType objTemp = new CancelPenaltyType();
                    objTemp.AmountPercent = new AmountPercentType();
                    objTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                    objTemp.AmountPercent.Amount = Math.Round(Convert.ToDecimal(cancelpolicy.Attributes["amount"].InnerText.Replace(",", ".")) * ConversionRate, 2);
                    DateTime dtFrom = Convert.ToDateTime(cancelpolicy.Attributes["from"].InnerText);
                    DateTime StartDate = _searchRequest.Request.StayDateRange.Start;
                    CancelPolicy.getCancelPolicyDeadLine(ref objTemp, _searchRequest.Agent, dtFrom, (StartDate < dtFrom) ? dtFrom : StartDate, traceid, "HotelBeds", ref list);
                }
                objCancelPenalties.CancelPenalties = list.ToArray();
            }
            else
                CancelPolicy.getDefaultCancelPolicy(ref objCancelPenalties, _searchRequest.Request.StayDateRange.End);

            if (roomtype.CancelPolicies != null && roomtype.CancelPolicies.CancelPenalties.Length != 0)
                roomtype.CancelPolicies.CancelPenalties = roomtype.CancelPolicies.CancelPenalties.Concat(objCancelPenalties.CancelPenalties.ToArray()).ToArray();
            else
                roomtype.CancelPolicies = objCancelPenalties;
        }
        /// <summary>
        /// Re-prices a chosen combination at the supplier's checkrates endpoint. The body is built
        /// from the RoomTypeCode made by GetRoomTypes, and the reply is parsed by CheckRatesRS
        /// against the room list Price saved. HotelActionURL is left pointing at checkrates
        /// afterwards. After an unexpected error CheckRatesRS still runs on whatever reply text
        /// exists, and without credentials an empty string is returned.
        /// </summary>
        public string CheckRates(CheckRatesRQ CheckRatesRequest)
        {
            string pResult = string.Empty;
            string pBookingRS = string.Empty;
            // Set before getCredentials, which passes traceid on to the credential lookup and its
            // logging.
            traceid = CheckRatesRequest.TraceId;
            try
            {
                if (getCredentials(CheckRatesRequest.AgentSupplierMapping))
                {
                    string pRequest = string.Empty;
                    try
                    {
                        pRequest = CheckRatesRQ(CheckRatesRequest);
                        Audit.SaveXml("HB/Booking/CheckRates_RQ_" + traceid, pRequest);
                    }
                    catch (Exception exception)
                    {
                        Audit.Add(traceid, EventType.CheckRates.ToString(), "error while generating book request: Exception - " + exception.Message, exception.ToString(), "HotelBeds", false, "", "");
                    }
                    // Search and Price set HotelActionURL back to the hotels endpoint before their
                    // own calls, so this change affects only later checkrates use.
                    HotelActionURL = BaseURL + "/hotel-api/1.0/checkrates";
                    if (GetSupplierRS(pRequest, HotelActionURL, ref pBookingRS))
                    {
                        try
                        {
                            Audit.SaveXml("HB/Booking/CheckRates_RS_" + traceid, pBookingRS);
                            pResult = CheckRatesRS(pBookingRS, CheckRatesRequest);
                            Audit.Add(traceid, EventType.CheckRates.ToString(), "successfully done supplier prebooking", string.Empty, "HotelBeds", true, pRequest, pBookingRS);
                        }
                        catch (Exception exception)
                        {
                            Audit.Add(traceid, EventType.CheckRates.ToString(), "exception while parsing prebooking response: Exception - " + exception.Message, exception.ToString(), "HotelBeds", false, pRequest, "");
                        }
                    }
                    else
                        Audit.Add(traceid, EventType.CheckRates.ToString(), "exception while supplier booking interation", string.Empty, "HotelBeds", false, pRequest, pBookingRS);
                }
                else
                    Audit.Add(traceid, EventType.CheckRates.ToString(), "Credentials Not Found", string.Empty, "HotelBeds", false, "", "");
            }
            catch (Exception exception)
            {
                pResult = CheckRatesRS(pBookingRS, CheckRatesRequest);
                Audit.Add(traceid, EventType.CheckRates.ToString(), exception.Message, exception.ToString(), "HotelBeds", false, "", "");
            }
            return pResult;
        }
        /// <summary>
        /// Builds the checkRateRQ body with one room element per distinct rate key. For room j, the
        /// j-th '^' part of RoomTypeCode is cut at its first '|' and its '$' signs turned back into
        /// '|'. Rooms that share a key are grouped, so keys A, A, B for three rooms give 'A^0^1'
        /// and 'B^2' and two room elements. RoomTypeCode needs at least as many '^' parts as there
        /// are rooms.
        /// </summary>
        private string CheckRatesRQ(CheckRatesRQ CheckRequest)
        {
            StringBuilder pRequest = new StringBuilder();
            List<string> roomkeylst = new List<string>();
            for (int j = 0; j <= CheckRequest.Rooms.Length - 1; j++)
            {
                // The comparison strips any '^' suffix from stored entries so that only the key
                // part is matched.
                if (!roomkeylst.Exists(r => r.Split('^')[0] == CheckRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|").Split('^')[0]))
                    roomkeylst.Add(CheckRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|") + "^" + j.ToString());
                else
                {
                    int index = 0;
                    foreach (string s in roomkeylst)
                    {
                        if (s.Split('^')[0] == CheckRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|").Split('^')[0])
                        {
                            roomkeylst[index] = roomkeylst[index] + @"^" + j;
                            break;
                        }
                        index++;
                    }
                }
            }
            pRequest.Append(@"<checkRateRQ xmlns=""http://www.hotelbeds.com/schemas/messages"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"">");
            pRequest.Append("<rooms>");
            for (int i = 0; i <= roomkeylst.Count - 1; i++)
            {
                // Only the key part of each entry is sent, XML-escaped for the attribute; the room
                // indexes after '^' serve only for grouping.
                pRequest.Append(@"<room rateKey=""" + EscapeXml(roomkeylst[i].Split('^')[0]) + @"""/>");
            }
            pRequest.Append("</rooms>");
            pRequest.Append(@"</checkRateRQ>");
            return pRequest.ToString();
        }
        /// <summary>
        /// Parses the checkrates reply into a serialized CheckRatesRS. The converted TotalNet
        /// becomes the total. Only if the requested RoomTypeCode exactly matches an entry of the
        /// room list Price saved are penalties rebuilt from the reply, each then set to that total
        /// and started one day earlier. Status becomes Success when the inner block completes, even
        /// without a match; otherwise it holds Fail or the exception message.
        /// </summary>
        private string CheckRatesRS(string PreBookingRS, CheckRatesRQ CheckRatesRequest)
        {
            string pResult = string.Empty;
            try
            {
                SerializeDeserialize<CheckRateRS> ser = new SerializeDeserialize<CheckRateRS>();
                CheckRateRS Result = ser.DeserializeData(PreBookingRS);

                if (CheckRatesRequest.GeneralInfo.RequestedCurrency.ToUpper() != Result.Hotel.Currency.ToUpper())
                    ConversionRate = CheckRatesRequest.CurrencyConversion.Where(x => x.FromCurrency == (Result.Hotel.Currency.ToUpper())).FirstOrDefault().CurrentConversionFactor;
                HotelBookingEngine.CheckRatesRS response = new HotelBookingEngine.CheckRatesRS();
                response.TraceId = traceid;
                response.Status = "Fail";
                string info = string.Empty;
                int RoomNo = 0;
                List<CommonCancelPolicy> objCancellationlst = new List<CommonCancelPolicy>();
                RoomsType roomtype = new RoomsType();
                CommonCancelPolicy objcancellationpolicy;
                DateTime dtStartCanc;
                decimal AddCancel = 0;
                CancelPenaltiesType objCancelPenalties = new CancelPenaltiesType();
                if (Result != null)
                {
                    try
                    {
                        string PriceRS = Audit.FetchHotelXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.HotelBeds.ToString());
                        HotelRoomRS _prevResult = Common.Deserialize<HotelRoomRS>(PriceRS);
                        // The whole reply's TotalNet, converted, is the response total, and every
                        // penalty below is later overwritten with this same figure.
                        roomtype.TotalPrice = Math.Round(Convert.ToDecimal(Result.Hotel.TotalNet) * ConversionRate, 2);
                        response.TotalAmount = roomtype.TotalPrice.ToString();
                        for (int j = 0; j <= _prevResult.RoomTypes.Count() - 1; j++)
                        {
                            // The match includes the encoded tail, so the RoomTypeCode must be
                            // exactly the string GetRoomTypes produced for the saved list.
                            if (CheckRatesRequest.Accommodation.RoomTypeCode == _prevResult.RoomTypes[j].RoomTypeCode)
                            {
                                foreach (Room room in Result.Hotel.Rooms.Room)
                                {
                                    foreach (Rate bases in room.Rates.Rate)
                                    {
                                        if (bases.CancellationPolicies != null && bases.CancellationPolicies.CancellationPolicy != null)
                                        {
                                            int s = 0;
                                            foreach (CancellationPolicy cancelpolicy in bases.CancellationPolicies.CancellationPolicy)
                                            {
                                                objcancellationpolicy = new CommonCancelPolicy();
                                                // Each policy amount divides the hotel TotalNet by
                                                // the rate's room count; for example, TotalNet 400
                                                // with rooms 2 gives 200 before conversion.
                                                objcancellationpolicy.Amount = Math.Round(Convert.ToDecimal(Result.Hotel.TotalNet.Replace(",", ".")) / (Convert.ToInt16(bases.Rooms)) * ConversionRate, 2);
                                                objcancellationpolicy.End = CheckRatesRequest.StayDateRange.Start.AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline);
                                                objcancellationpolicy.Start = (((Convert.ToDateTime(cancelpolicy.From).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline)).Date >= DateTime.Now.Date) ? Convert.ToDateTime(cancelpolicy.From).AddDays(-CheckRatesRequest.Agent.PrePaymentDeadline) : DateTime.Now.Date);
                                                objcancellationpolicy.Room = RoomNo.ToString();
                                                objCancellationlst.Add(objcancellationpolicy);
                                                List<CancelPenaltyType> list = new List<CancelPenaltyType>();
                                                CancelPenaltyType objTemp = new CancelPenaltyType();
                                                objTemp.AmountPercent = new AmountPercentType();
                                                objTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                                if (s == 0)
                                                {
                                                    info += "Room" + RoomNo.ToString() + " " + Convert.ToDateTime(cancelpolicy.From).ToString("dd/MM/yyyy") + " Amount " + Result.Hotel.TotalNet + " ";
                                                    AddCancel += Math.Round(Convert.ToDecimal(Result.Hotel.TotalNet.Replace(",", ".")) * ConversionRate, 2);
                                                    objTemp.AmountPercent.Amount = AddCancel;
                                                    s = s + 1;
                                                }
                                                dtStartCanc = Convert.ToDateTime(cancelpolicy.From);
                                                DateTime StartDate = CheckRatesRequest.StayDateRange.Start;
                                                CancelPolicy.getCancelPolicyDeadLine(ref objTemp, CheckRatesRequest.Agent, dtStartCanc, (StartDate < dtStartCanc) ? dtStartCanc : StartDate, traceid, "HotelBeds", ref list);

                                                objCancelPenalties.CancelPenalties = list.ToArray();
                                            }
                                        }
                                        else
                                        {
                                            objcancellationpolicy = new CommonCancelPolicy();
                                            objcancellationpolicy.Amount = Math.Round(((bases.Net != null ? Convert.ToDecimal(bases.Net) : Convert.ToDecimal(bases.SellingRate)) / Convert.ToInt16(bases.Rooms)) * ConversionRate, 2);
                                            // This branch reads _searchRequest, which CheckRates
                                            // does not set, so it uses the search request of an
                                            // earlier Search or Price call on this instance.
                                            objcancellationpolicy.End = _searchRequest.Request.StayDateRange.Start;
                                            objcancellationpolicy.Start = DateTime.Now;
                                            objcancellationpolicy.Room = RoomNo.ToString();
                                            objCancellationlst.Add(objcancellationpolicy); //No cancellation Policy then take entire amount
                                            CancelPolicy.getDefaultCancelPolicy(ref objCancelPenalties, _searchRequest.Request.StayDateRange.End);
                                        }
                                    }
                                    objCancelPenalties.CancelPenalties = objCancelPenalties.CancelPenalties.ToArray();
                                    List<CancelPenaltyType> obj = objCancelPenalties.CancelPenalties.Where(x => x.AmountPercent != null).ToList();
                                    // As in GetRoomTypes, every penalty gets the converted total
                                    // and starts one day earlier.
                                    obj.ForEach(x => { x.AmountPercent.Amount = Convert.ToDecimal(response.TotalAmount); x.Start = x.Start.AddDays(-1); });
                                    response.CancelPolicies = objCancelPenalties;

                                }
                                // Only the first saved room type that matches is used.
                                break;
                            }
                        }
                        response.Status = "Success";
                        // The room list is saved again under the same key with the serializer's
                        // UTF-16 declaration removed.
                        Audit.SaveXml("Rooms/ParseRS_" + traceid + "_" + HotelSource.HotelBeds.ToString(), Common.Serialize<HotelRoomRS>(_prevResult).Replace("<?xml version=\"1.0\" encoding=\"utf-16\"?>", ""));
                    }
                    catch (Exception exception)
                    {
                        response.Status = exception.Message;
                        Audit.Add(traceid, EventType.CheckRates.ToString(), exception.Message, exception.ToString(), "Restel", false, "", "");
                    }
                }
                pResult = Common.Serialize<HotelBookingEngine.CheckRatesRS>(response);
            }
            catch (Exception exception)
            {
                pResult = exception.Message;
                Audit.Add(traceid, EventType.CheckRates.ToString(), exception.Message, exception.ToString(), "HotelBeds", false, "", "");
            }
            return pResult;
        }

        /// <summary>
        /// Sends the booking to the bookings endpoint only when the IsBookingLive setting is '1'.
        /// Otherwise, or when the call fails, it logs a failed interaction and returns an empty
        /// string. On success GetBookingRS parses the reply and sets status, and
        /// InsertBookingDetail stores the request, reply and result. The reply text is saved on
        /// every path with credentials, and logs are copied under the booking id when
        /// IsSaveBookingLogs is '1'.
        /// </summary>
        public string Book(HotelBookRQ BookRequest)
        {
            traceid = BookRequest.TraceId;
            bool status = false;
            string pResult = string.Empty;
            if (getCredentials(BookRequest.AgentSupplierMapping))
            {
                string pRequest = string.Empty;
                string pBookingRS = string.Empty;
                string bookingURL;
                try
                {
                    pRequest = GetBookingRQ(BookRequest);
                    Audit.SaveXml("HB/Booking/RQ_" + traceid, pRequest);
                }
                catch (Exception exception)
                {
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "HotelBeds:- error while generating book request: Exception- " + exception.Message, "", "", false);
                }
                bookingURL = BaseURL + "/hotel-api/1.0/bookings";
                // The setting is checked first, so when booking is not live no request leaves the
                // process.
                if (ConfigurationManager.AppSettings["IsBookingLive"] == "1" && GetSupplierRS(pRequest, bookingURL, ref pBookingRS))
                {
                    try
                    {
                        pResult = GetBookingRS(pBookingRS, BookRequest, ref status);

                        Audit.Add(traceid, EventType.Book.ToString(), "successfull supplier interation", string.Empty, "HotelBeds", true, pRequest, pBookingRS);
                        Audit.InsertBookingDetail(BookRequest.FileBookingId, BookRequest.TraceId, "HotelBeds", BookRequest.Agent.UserName, status.ToString(), pRequest, pBookingRS, Common.Serialize<HotelBookRQ>(BookRequest), pResult, "HotelBeds");
                    }
                    catch (Exception exception)
                    {
                        Audit.Add(traceid, EventType.Book.ToString(), "exception while parsing response: Exception- " + exception.Message, exception.ToString(), "HotelBeds", false, pRequest, "");
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while parsing booking response: Exception - " + exception.Message, exception.ToString() + " | Request:-" + pRequest, "HotelBeds", false);
                    }
                }
                else
                {
                    Audit.Add(traceid, EventType.Book.ToString(), "exception while supplier booking interation", string.Empty, "HotelBeds", false, pRequest, pBookingRS);
                    Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "exception while supplier booking interation", "Request:-" + pRequest + " Response:-" + pBookingRS, "HotelBeds", false);
                }
                // Saved even when pBookingRS is empty, for example when booking is not live.
                Audit.SaveXml("HB/Booking/RS_" + traceid, pBookingRS);

                if (ConfigurationManager.AppSettings["IsSaveBookingLogs"] == "1")
                    Audit.CopyLogsByTraceId(traceid, BookRequest.FileBookingId, "HB");
            }
            else
                Audit.HotelBookingLog(traceid, EventType.Book.ToString(), "Credentials Not Found", "", "HotelBeds", false);
            return pResult;
        }
        /// <summary>
        /// Builds the bookingRQ body. The holder is the first adult of the first room, the client
        /// reference is the first comma part of FileBookingId, and rooms are grouped by rate key in
        /// the same way as CheckRatesRQ. Each group lists the adults and then the children of its
        /// rooms as pax elements, with roomId counting from 1 within that group. Every name is
        /// XML-escaped.
        /// </summary>
        private string GetBookingRQ(HotelBookRQ BookRequest)
        {
            StringBuilder pRequest = new StringBuilder();
            pRequest.Append(@"<bookingRQ xmlns='http://www.hotelbeds.com/schemas/messages' xmlns:xsi='http://www.w3.org/2001/XMLSchema-instance'>");
            
            pRequest.Append(@"<holder name='" + EscapeXml(BookRequest.Rooms[0].Adults[0].FirstName) + @"' surname='" + EscapeXml(BookRequest.Rooms[0].Adults[0].LastName) + @"'/>");
            pRequest.Append(@"<clientReference>" + EscapeXml(BookRequest.FileBookingId.Split(',')[0]) + @"</clientReference>");
            // Compared with an empty string only, so a null Remarks still adds an empty remark
            // element, because EscapeXml returns null and concatenation writes nothing for it.
            if (BookRequest.Remarks != "") pRequest.Append(@"<remark>" + EscapeXml(BookRequest.Remarks) + @"</remark>");
            pRequest.Append("<rooms>");
            if (BookRequest.Rooms.Count() > 0)
            {
                List<string> roomkeylst = new List<string>();
                for (int j = 0; j <= BookRequest.Rooms.Length - 1; j++)
                {
                    if (!roomkeylst.Exists(r => r.Split('^')[0] == BookRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|").Split('^')[0])) roomkeylst.Add(BookRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|") + "^" + j.ToString());
                    else
                    {
                        int index = 0;
                        foreach (string s in roomkeylst)
                        {

                            if (s.Split('^')[0] == BookRequest.Accommodation.RoomTypeCode.Split('^')[j].Split('|')[0].Replace("$", "|").Split('^')[0])
                            {
                                roomkeylst[index] = roomkeylst[index] + @"^" + j;
                                break;
                            }
                            index++;
                        }
                    }
                }
                for (int i = 0; i <= roomkeylst.Count - 1; i++)
                {
                    pRequest.Append(@"<room rateKey='" + EscapeXml(roomkeylst[i].Split('^')[0]) + "'>");
                    pRequest.Append("<paxes>");
                    int roomNo = 1;
                    // Index 0 of the split entry is the rate key, so room indexes start at 1. For
                    // example, 'A^0^1' adds the paxes of rooms 0 and 1 as roomId 1 and 2.
                    for (int count = 0; count <= roomkeylst[i].Split('^').Length - 1; count++)
                    {
                        if (count != 0)
                        {

                            int roomIndex;
                            roomIndex = Convert.ToInt16(roomkeylst[i].Split('^')[count]);
                            for (int k = 0; k <= BookRequest.Rooms[roomIndex].Adults.Length - 1; k++)
                            {
                                pRequest.Append(@"<pax roomId='" + roomNo.ToString() + "' type='AD' name='" + EscapeXml(BookRequest.Rooms[roomIndex].Adults[k].FirstName) + @"' surname='" + EscapeXml(BookRequest.Rooms[roomIndex].Adults[k].LastName) + @"'/>");
                            }
                            // Children are optional per room; a null or empty Childs array adds
                            // adults only.
                            if (BookRequest.Rooms[roomIndex].Childs != null && BookRequest.Rooms[roomIndex].Childs.Length != 0)
                            {
                                for (int m = 0; m <= BookRequest.Rooms[roomIndex].Childs.Length - 1; m++)
                                {
                                    pRequest.Append(@"<pax roomId='" + roomNo.ToString() + "' type='CH' name='" + EscapeXml(BookRequest.Rooms[roomIndex].Childs[m].FirstName) + @"' surname='" + EscapeXml(BookRequest.Rooms[roomIndex].Childs[m].LastName) + @"'/>");
                                }
                            }
                            roomNo++;
                        }
                    }
                    pRequest.Append("</paxes>");
                    pRequest.Append(@"</room>");
                }
            }
            pRequest.Append(@"</rooms>");
            pRequest.Append(@"</bookingRQ>");
            return pRequest.ToString();
        }   
        /// <summary>
        /// Parses the booking reply into a serialized HotelBookRS. Status is Success, and status
        /// true, only when the booking's status attribute is CONFIRMED in any letter case.
        /// Penalties and rate comments are built in separate try blocks, so a failure in one still
        /// returns the other. An empty reply leaves the document empty, which gives a Fail response
        /// carrying only the FileBookingId.
        /// </summary>
        private string GetBookingRS(string BookingRS, HotelBookRQ BookingRQ, ref bool status)
        {
            string pResult = string.Empty;
            try
            {
                XmlDocument xmlresult = new XmlDocument();
                if (!string.IsNullOrEmpty(BookingRS))
                    xmlresult.LoadXml(BookingRS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("schemaLocation=\"http://www.hotelbeds.com/schemas/messages\"", ""));

                HotelBookRS response = new HotelBookRS();
                // The path is relative to the document, so bookingRS must be the root element.
                XmlNode tempNode = xmlresult.SelectSingleNode("bookingRS/booking");
                response.FileBookingId = BookingRQ.FileBookingId;
                response.Status = "Fail";
                if (tempNode != null)
                {
                    try
                    {
                        // The rate chosen here converts the totalNet amounts used for the
                        // penalties below.
                        if (BookingRQ.GeneralInfo.RequestedCurrency.ToUpper() != tempNode.Attributes["currency"].Value.ToUpper())
                            ConversionRate = BookingRQ.CurrencyConversion.Where(x => x.FromCurrency == (tempNode.Attributes["currency"].Value.ToUpper())).FirstOrDefault().CurrentConversionFactor;

                        response.SupplierRef = tempNode.Attributes["reference"].Value;

                        // Any status other than CONFIRMED leaves status false and reports Fail.
                        if (tempNode.Attributes["status"].Value.ToUpper() == "CONFIRMED")
                        {
                            status = true;
                            response.Status = "Success";
                        }
                        else
                            response.Status = "Fail";
                        try
                        {
                            CancelPenaltiesType objCancelPenalties = new CancelPenaltiesType();                            
                            XmlNodeList listCancelPolicy = tempNode.SelectNodes("hotel/rooms/room/rates/rate/cancellationPolicies/cancellationPolicy");
                            List<CommonCancelPolicy> objCancellationlst = new List<CommonCancelPolicy>();
                            if (listCancelPolicy != null && listCancelPolicy.Count > 0)
                            {
                                List<CancelPenaltyType> list = new List<CancelPenaltyType>();
                                foreach (XmlNode cancelpolicy in listCancelPolicy)
                                {
                                    CommonCancelPolicy objcancellationpolicy = new CommonCancelPolicy();
                                    // Every policy's amount is the booking's full totalNet,
                                    // converted, not the policy's own amount.
                                    objcancellationpolicy.Amount = Math.Round(Convert.ToDecimal(tempNode.Attributes["totalNet"].Value.Replace(",", ".")) * ConversionRate, 2);
                                    objcancellationpolicy.End = BookingRQ.StayDateRange.Start.AddDays(-BookingRQ.Agent.PrePaymentDeadline);
                                    objcancellationpolicy.Start = (((Convert.ToDateTime(cancelpolicy.Attributes["from"].Value).AddDays(-BookingRQ.Agent.PrePaymentDeadline)).Date >= DateTime.Now.Date) ? Convert.ToDateTime(cancelpolicy.Attributes["from"].Value).AddDays(-BookingRQ.Agent.PrePaymentDeadline) : DateTime.Now.Date);
                                    objcancellationpolicy.Room = "0";
                                    objCancellationlst.Add(objcancellationpolicy);
                                    CancelPenaltyType objTemp = new CancelPenaltyType();
                                    objTemp.AmountPercent = new AmountPercentType();
                                    objTemp.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    objTemp.AmountPercent.Amount = Math.Round(Convert.ToDecimal(tempNode.Attributes["totalNet"].Value.Replace(",", ".")) * ConversionRate, 2);
                                    DateTime dtFrom = Convert.ToDateTime(cancelpolicy.Attributes["from"].Value);
                                    DateTime StartDate = BookingRQ.StayDateRange.Start;
                                    CancelPolicy.getCancelPolicyDeadLine(ref objTemp, BookingRQ.Agent, dtFrom, (StartDate < dtFrom) ? dtFrom : StartDate, traceid, "HotelBeds", ref list);
                                }
                                objCancelPenalties.CancelPenalties = list.ToArray();
                            }
                            else
                            {
                                CommonCancelPolicy objcancellationpolicy = new CommonCancelPolicy();
                                // Without supplier policies a fixed non-zero amount is used, so
                                // this entry passes the non-zero filter below.
                                objcancellationpolicy.Amount = 100;
                                objcancellationpolicy.End = BookingRQ.StayDateRange.Start;
                                objcancellationpolicy.Start = DateTime.Now;
                                objcancellationpolicy.Room = "0";
                                objCancellationlst.Add(objcancellationpolicy);
                                CancelPolicy.getDefaultCancelPolicy(ref objCancelPenalties, BookingRQ.StayDateRange.End);
                            }

                            // The window logic below follows GetRoomTypes, with Room fixed at '0'
                            // for every entry.
                            List<CommonCancelPolicy> objfilteredcancellationlst = objCancellationlst.Where(o => o.Start.Date <= DateTime.Now.Date && o.Amount != decimal.Zero).ToList();
                            List<CancelPenaltyType> lstcanceldate= new List<CancelPenaltyType>();
                            List<string> DateList = new List<string>();
                            
                            for (int i = 0; i < objCancellationlst.Count; i++)
                            {
                                string objCancel = objCancellationlst[i].Start.Date.ToString() + "_" + objCancellationlst[i].End.Date.ToString();
                                DateList.Add(objCancel);
                            }
                            if (objfilteredcancellationlst.Count == 0)
                            {
                                List<DateTime> LeadDateList = objCancellationlst.OrderBy(i => i.Start).Select(o => o.Start).Distinct().ToList();
                                if (LeadDateList[0].Date > (DateTime.Now).Date)
                                {
                                    CancelPenaltyType objCancelPenalty1 = new CancelPenaltyType();
                                    objCancelPenalty1.AmountPercent = new AmountPercentType();
                                    objCancelPenalty1.AmountPercent.Amount = 0;
                                    objCancelPenalty1.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    objCancelPenalty1.Start = DateTime.Now.Date;
                                    objCancelPenalty1.End = LeadDateList[0].Date.AddDays(-1);
                                    lstcanceldate.Add(objCancelPenalty1);
                                }
                            }
                            DateList = DateList.Distinct().ToList();
                            for (int i = 0; i < DateList.Count; i++)
                            {
                                List<CommonCancelPolicy> getTotalCancelPolicy = objCancellationlst.Where(o => o.Start.Date <= Convert.ToDateTime(DateList[i].Split('_')[0]).Date && o.End.Date >= Convert.ToDateTime(DateList[i].Split('_')[1]).Date).ToList();
                                // A window counts only when the number of covering policies equals
                                // the number of booked rooms.
                                if (BookingRQ.Rooms.Length == getTotalCancelPolicy.Count)
                                {
                                    CancelPenaltyType objCancelPenalty1 = new CancelPenaltyType();
                                    objCancelPenalty1.AmountPercent = new AmountPercentType();
                                    objCancelPenalty1.AmountPercent.Amount = getTotalCancelPolicy.Sum(o => o.Amount);
                                    objCancelPenalty1.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    objCancelPenalty1.Start = Convert.ToDateTime(DateList[i].Split('_')[0]).Date;
                                    objCancelPenalty1.End = Convert.ToDateTime(DateList[i].Split('_')[1]).Date;
                                    lstcanceldate.Add(objCancelPenalty1);
                                }
                            }
                            lstcanceldate = lstcanceldate.OrderBy(o => o.Start).Distinct().ToList();
                            for (int j = 0; j < lstcanceldate.Count; j++)
                            {
                                if (objfilteredcancellationlst.Count > 0 && lstcanceldate.Count == 1)
                                {
                                    CancelPenaltyType objCancelPenalty = new CancelPenaltyType();
                                    objCancelPenalty.AmountPercent = new AmountPercentType();
                                    objCancelPenalty.AmountPercent.Amount = lstcanceldate[0].AmountPercent.Amount;
                                    objCancelPenalty.AmountPercent.BasisType = AmountPercentTypeBasisType.Nights;
                                    objCancelPenalty.Start = DateTime.Now.Date;
                                    objCancelPenalty.End = Convert.ToDateTime(DateList[j].Split('_')[1]).Date;
                                    lstcanceldate.Clear();
                                    lstcanceldate.Add(objCancelPenalty);
                                }
                            }                           
                            CancelPenaltiesType ObjCnx = new CancelPenaltiesType();
                            if (lstcanceldate != null && lstcanceldate.Count > 0)
                            {
                                lstcanceldate = lstcanceldate.Where(o => o.AmountPercent.Amount != decimal.Zero).ToList();
                                ObjCnx.CancelPenalties = lstcanceldate.ToArray();
                            }
                            else
                                CancelPolicy.getDefaultCancelPolicy(ref ObjCnx, BookingRQ.StayDateRange.End);
                            response.CancelPolicies = objCancelPenalties;
                        }
                        catch (Exception exception)
                        {
                            Audit.HotelBookingLog(traceid, EventType.Book.ToString(), exception.Message, exception.ToString(), "HotelBeds", false);
                        }
                        try
                        {
                            XmlNodeList listRooms = tempNode.SelectNodes("hotel/rooms/room");
                            foreach (XmlNode room in listRooms)
                            {
                                XmlNodeList listRates = room.SelectNodes("rates/rate");
                                foreach (XmlNode rate in listRates)
                                {
                                    // Every non-empty rateComments value of every rate is
                                    // appended, each followed by <br/>.
                                    if (rate.Attributes["rateComments"] != null && rate.Attributes["rateComments"].Value != "")
                                        response.ImportantInfo = response.ImportantInfo + rate.Attributes["rateComments"].Value + @"<br/>";
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            Audit.HotelBookingLog(traceid, EventType.Book.ToString(), exception.Message, exception.ToString(), "HotelBeds", false);
                        }
                    }
                    catch (Exception exception)
                    {
                        Audit.HotelBookingLog(traceid, EventType.Book.ToString(), exception.Message, exception.ToString(), "HotelBeds", false);
                    }
                }
                pResult = Common.Serialize<HotelBookRS>(response);
            }
            catch (Exception exception) { Audit.HotelBookingLog(traceid, EventType.Book.ToString(), exception.Message, exception.ToString(), "HotelBeds", false); }
            return pResult;

        }

        /// <summary>
        /// Cancels a booking by supplier reference. The empty body and a URL containing
        /// cancellationFlag make GetSupplierRS send a DELETE. A failed call returns the fixed text
        /// 'No Reference Found!'. On success the reply is saved, logs are copied when
        /// IsSaveBookingLogs is '1', and a booking status of 'cancelled', in any letter case,
        /// becomes 'Confirmed', while other statuses pass through unchanged.
        /// </summary>
        public string CancelBookingRQRS(HotelCancelRQRS CancelRequest)
        {
            string pCancelBookingRS = string.Empty;
            string pResult = string.Empty;
            traceid = CancelRequest.TraceId;
            try
            {
                if (getCredentials(CancelRequest.AgentSupplierMapping))
                {
                    if (GetSupplierRS("", BaseURL + "/hotel-api/1.0/bookings/" + CancelRequest.SupplierRef + "?cancellationFlag=CANCELLATION", ref pCancelBookingRS))
                    {
                        try
                        {
                            Audit.SaveXml("HB/Cancel/RS_" + traceid, pCancelBookingRS);

                            if (ConfigurationManager.AppSettings["IsSaveBookingLogs"] == "1")
                                Audit.CopyLogsByTraceId(traceid, CancelRequest.FileBookingId, "HB");

                            XmlDocument xmlresult = new XmlDocument();
                            xmlresult.LoadXml(pCancelBookingRS.Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace("schemaLocation=\"http://www.hotelbeds.com/schemas/messages\"", ""));
                            HotelCancelRQRS response = new HotelCancelRQRS();
                            XmlNode tempNode = xmlresult.SelectSingleNode("bookingCancellationRS");
                            if (tempNode != null)
                            {
                                // SelectSingleNode returns null for a missing attribute, so .Value
                                // throws and the catch logs it, leaving pResult empty.
                                response.CancelId = tempNode.SelectSingleNode("booking/@reference").Value;
                                response.CancelStatus = tempNode.SelectSingleNode("booking/@status").Value.ToLower() == "cancelled" ? "Confirmed" : tempNode.SelectSingleNode("booking/@status").Value;
                            }
                            pResult = Common.Serialize<HotelCancelRQRS>(response);
                        }
                        catch (Exception exception)
                        {
                            Audit.Add(traceid, EventType.Cancel.ToString(), exception.Message, exception.ToString(), "HotelBeds", false, "", "");
                        }
                    }
                    else
                        return "No Reference Found!";
                }
                else
                    Audit.Add(traceid, EventType.Cancel.ToString(), "Credentials Not Found", "", "HotelBeds", false, "", "");
            }
            catch (Exception exception)
            {
                pResult = exception.Message;
                Audit.Add(traceid, EventType.Cancel.ToString(), exception.Message, exception.ToString(), "HotelBeds", false, "", "");
            }
            return pResult;
        }
        #endregion

        #region Common Methods
        private string GetRateCommentDetail(string code)
        {
            string pRateCommentDetail = string.Empty;
            try
            {
                string pResult = string.Empty;
                if (GetSupplierRS("", BaseURL + "/hotel-content-api/1.0/types/ratecommentdetails?code=" + code + "&fields=all&date=" + _searchRequest.Request.StayDateRange.Start.ToString("yyyy-MM-dd") + "&language=ENG&from=1&to=100", ref pResult))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(pResult);
                    foreach (XmlNode node in doc.GetElementsByTagName("rateComment"))
                    {
                        pRateCommentDetail += node.InnerText + "<br/>";
                    }

                    return pRateCommentDetail;
                }
                return "No RateCommentDetails Found!";
            }
            catch
            {
                return "No RateCommentDetails Found!";
            }
        }
        /// <summary>
        /// Makes one signed HTTP call. It returns true with the decompressed, namespace-stripped
        /// body in pSearchRS, or false with an error text there. A non-empty pRequest is POSTed as
        /// UTF-8 XML; an empty one becomes a DELETE when the URL contains cancellationflag in any
        /// case, and a GET otherwise. A reply holding an empty hotels list counts as failure but
        /// keeps its body in pSearchRS.
        /// </summary>
        private bool GetSupplierRS(string pRequest, string HotelActionURL, ref string pSearchRS)
        {
            HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(HotelActionURL);
            webRequest.Headers.Add("Accept-Encoding", "gzip, deflate");
            string sha256;
            using (SHA256 SignCheck = SHA256.Create())
            {
                // Whole seconds since the Unix epoch in UTC, truncated, so the signature changes
                // from one second to the next.
                long epoch = (Int64)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // The signature is the SHA-256 of key, secret and epoch seconds concatenated and
                // encoded as UTF-8, written as upper-case hex once BitConverter's dashes are
                // removed.
                byte[] UTF8result = SignCheck.ComputeHash(Encoding.UTF8.GetBytes(_userName + _password + epoch.ToString()));
                sha256 = BitConverter.ToString(UTF8result).Replace("-", "");
            }
            webRequest.Headers.Add("X-Signature", sha256);
            // The key travels in the Api-Key header; the secret appears only inside the hash.
            webRequest.Headers.Add("Api-Key", _userName);
            // HTTP/1.0 without keep-alive, so each call uses its own connection.
            webRequest.ProtocolVersion = HttpVersion.Version10;
            webRequest.KeepAlive = false;

            try
            {
                webRequest.ContentType = "application/xml";
                webRequest.Accept = "application/xml";
                if (pRequest != "")
                {
                    webRequest.Method = "POST";
                    byte[] bytes = Encoding.UTF8.GetBytes(pRequest);
                    // ContentLength is the UTF-8 byte count, which is larger than the string
                    // length when names contain non-ASCII characters.
                    webRequest.ContentLength = bytes.Length;

                    using (Stream requestStream = webRequest.GetRequestStream())
                    {
                        requestStream.Write(bytes, 0, bytes.Length);
                        requestStream.Flush();
                        requestStream.Close();
                    }
                }
                else
                {
                    if (HotelActionURL.ToLower().Contains("cancellationflag"))
                        webRequest.Method = "DELETE";
                    else
                        webRequest.Method = "GET";
                }
                using (HttpWebResponse response = (HttpWebResponse)webRequest.GetResponse())
                {
                    StreamReader sr;
                    // Only a gzip Content-Encoding is decompressed; any other value is read as
                    // plain text.
                    if (response.Headers.Get("Content-Encoding") != null && response.Headers.Get("Content-Encoding").ToLower() == "gzip")
                        sr = new StreamReader(new GZipStream(response.GetResponseStream(), CompressionMode.Decompress));
                    else
                        sr = new StreamReader(response.GetResponseStream());
                    // schemaLocation is not removed here, so each parser strips it again before
                    // LoadXml.
                    pSearchRS = sr.ReadToEnd().Replace("<?xml version=\"1.0\" encoding=\"UTF-8\"?>", "").Replace("xmlns=\"http://www.hotelbeds.com/schemas/messages\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
                    // This is an exact text match on an empty hotels element with total="0"; an
                    // empty result written any other way is treated as success.
                    if (pSearchRS.Contains("<hotels total=\"0\"/>"))
                        return false;
                }
            }
            catch (WebException webex)
            {
                // On an HTTP error the supplier's error body, or the exception message when there
                // is no response, is wrapped by SerializeError. The caller receives it through
                // pSearchRS with a false result. The error response is disposed once read.
                using (WebResponse resp = webex.Response)
                    pSearchRS = resp != null ? new StreamReader(resp.GetResponseStream()).ReadToEnd() : webex.Message;
                pSearchRS = Audit.SerializeError(pSearchRS, traceid);
                return false;
            }
            catch (Exception ex)
            {
                // Other exceptions are wrapped from their message alone, and the caller receives
                // false.
                pSearchRS = Audit.SerializeError(ex.Message, traceid);
                return false;
            }

            return true;
        }
        /// <summary>
        /// Loads the agent's key and secret for the supplier code HBS into the instance fields,
        /// discards the currency code, and returns the lookup's boolean result unchanged.
        /// </summary>
        private bool getCredentials(List<AgentSupplierMapping> AgentSupplierMapping)
        {
            string CurrencyCode = string.Empty;
            return Credentials.getCredentials(AgentSupplierMapping, ref _userName, ref _password, ref CurrencyCode, traceid, "HBS", true);
        }

        private string GetInfo(string total, string currency, XmlNodeList Cancelpolicy)
        {
            string Info = total + "|" + currency;
            if (Cancelpolicy != null && Cancelpolicy.Count > 0)
                Info = Info + "|" + Convert.ToDateTime(Cancelpolicy[0].Attributes["from"].InnerText.Substring(0, 4) + "-" + Cancelpolicy[0].Attributes["from"].InnerText.Substring(5, 2) + "-" + Cancelpolicy[0].Attributes["from"].InnerText.Substring(8, 2)).ToString("yyyy-MM-dd");
            else
                Info = Info + "|" + DateTime.Now.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(Info);
        }
        private string GetInfo(string total, string currency, CancellationPolicies Cancelpolicy)
        {
            string Info = total + "|" + currency;
            if (Cancelpolicy.CancellationPolicy != null)
                Info = Info + "|" + Convert.ToDateTime(Cancelpolicy.CancellationPolicy[0].From.Substring(0, 4) + "-" + Cancelpolicy.CancellationPolicy[0].From.Substring(5, 2) + "-" + Cancelpolicy.CancellationPolicy[0].From.Substring(8, 2)).ToString("yyyy-MM-dd");
            else
                Info = Info + "|" + DateTime.Now.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(Info);
        }
        /// <summary>
        /// Escapes XML special characters with SecurityElement.Escape; null stays null, which
        /// string concatenation then writes as nothing.
        /// </summary>
        private static string EscapeXml(string value)
        {
            return value == null ? null : System.Security.SecurityElement.Escape(value);
        }
        /// <summary>
        /// The caller formats the total with Convert.ToString, so its decimal separator follows the
        /// current culture before the joined text is encoded.
        /// </summary>
        private string EncryptInfo(string total, string currency, DateTime dateTime)
        {
            string Info = total + "|" + currency + "|" + dateTime.ToString("yyyy-MM-dd");
            return EncryptDecryptData.Encode(Info);
        }
        private int LastMatchingRateIndex(RoomStayCandidatesType[] Rooms, XmlNodeList listconcepts, int roomTypeIndex, int roomnumber)
        {
            // Returns the number of rates matching the given room's occupancy in room type
            // 'roomTypeIndex', minus one, for use as an inclusive loop bound. It returns 0 when there is
            // no match or the room index is beyond the request.
            if (Rooms.Count() > roomnumber)
                return (listconcepts.Item(roomTypeIndex).SelectNodes("rates/rate[@adults='" + Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']").Count == 0 ? 1 : listconcepts.Item(roomTypeIndex).SelectNodes("rates/rate[@adults='" + Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "10").FirstOrDefault().Count + "' and @children='" + (Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault() != null ? Rooms[roomnumber].GuestCounts.Where(a => a.PaxCode == "8").FirstOrDefault().Count : "0") + "']").Count) - 1;
            return 0;

        }
        #endregion

        #region Static Data

        /// <summary>
        /// Returns the supplier hotel codes for a local city id, cached under a per-city key. A
        /// cached non-empty list is returned directly. Otherwise the HotelBeds column of that
        /// city's HotelInfo rows is read, each value trimmed of outer commas and split, and the
        /// list is cached. Any error is swallowed, and the list as it stands, possibly null, is
        /// returned.
        /// </summary>
        List<string> GetCityHotelCodes(int gtCityId)
        {
            List<string> lstHotelCodes = null;
            string CacheKey = "GTHBCityHotelCodes_" + gtCityId.ToString();
            try
            {
                if (WCFCache.Current[CacheKey] != null)
                {
                    lstHotelCodes = (List<string>)WCFCache.Current[CacheKey];
                }

                // An empty cached list is treated as missing, so the query runs again.
                if (lstHotelCodes == null || !lstHotelCodes.Any())
                {
                    // The city id is passed as a SQL parameter, and the NOLOCK hint reads without
                    // waiting on locks held by other transactions.
                    string sqlQuery = @"SELECT RTRIM(LTRIM([HotelBeds])) AS HotelBeds FROM HotelInfo(NOLOCK) WHERE GTCityId = @GTCityId AND [HotelBeds] IS NOT NULL";
                    List<SqlParameter> sqlParameters = new List<SqlParameter> { new SqlParameter("@GTCityId", gtCityId) };

                    System.Data.DataSet ds = Dal.GetDatByDataSet(Dal.CommandType.Query, sqlQuery, sqlParameters);

                    if (ds != null && ds.Tables.Count > 0) 
                    {
                        lstHotelCodes = new List<string>();
                        foreach (DataRow dr in ds.Tables[0].Rows)
                        {
                            if (dr["HotelBeds"] != DBNull.Value)
                            {
                                // Example: ',111,222,' becomes '111,222' and adds 111 and 222.
                                // Inner pieces are not trimmed, and '1,,2' adds an empty code,
                                // which GetSearchRQ removes as blank.
                                string supHotelIDStr = dr["HotelBeds"].ToString().Trim(',');
                                if (!string.IsNullOrWhiteSpace(supHotelIDStr))
                                {
                                    if(supHotelIDStr.Contains(','))
                                    {
                                        lstHotelCodes.AddRange(supHotelIDStr.Split(',').ToList());
                                    }
                                    else
                                    {
                                        lstHotelCodes.Add(supHotelIDStr);
                                    }
                                }
                            }
                        }
                        // The list is cached even when no rows matched, but an empty list is
                        // queried again on the next call.
                        WCFCache.Current[CacheKey] = lstHotelCodes;
                    }
                }
            }
            catch { }
            return lstHotelCodes;
        }
        #endregion
    }
}
