// The caller's part, as the booking engine plays it: reads a request file, calls one job of the Hotelbeds
// supplier and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using Core;
using HotelBookingEngine;
using HotelSources;

/// <summary>
/// The price job needs a third argument, the supplier hotel id. Every other job needs only the job
/// name and the request file.
/// </summary>
class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2 || (args[0] == "price" && args.Length < 3))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <search|price|checkrates|book|cancel> <request.xml> [hotelId]");
            // Exit code 2 means bad arguments, as it does for an unknown job below. A job that
            // finishes returns 0.
            return 2;
        }
        string request = File.ReadAllText(args[1]);
        IHotel hotel = new Hotelbeds();
        switch (args[0])
        {
            case "search":
                // Search fills a response that the caller passes by ref, so its stay list and
                // filter are created before the call. The other jobs return their answer as a
                // string, which is printed as is.
                HotelSearchRS response = new HotelSearchRS { HotelStays = new List<HotelStay>(), Filter = new Filter() };
                hotel.Search(Common.Deserialize<HotelSearchRQ>(request), ref response);
                Console.WriteLine(Common.Serialize(response));
                return 0;
            case "price":
                Console.WriteLine(hotel.Price(Common.Deserialize<HotelSearchRQ>(request), args[2]));
                return 0;
            case "checkrates":
                Console.WriteLine(hotel.CheckRates(Common.Deserialize<CheckRatesRQ>(request)));
                return 0;
            case "book":
                Console.WriteLine(hotel.Book(Common.Deserialize<HotelBookRQ>(request)));
                return 0;
            case "cancel":
                Console.WriteLine(hotel.CancelBookingRQRS(Common.Deserialize<HotelCancelRQRS>(request)));
                return 0;
            default:
                Console.Error.WriteLine("unknown job: " + args[0]);
                return 2;
        }
    }
}
