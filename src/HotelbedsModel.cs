/*
 * XmlSerializer shapes of the supplier's rate-check answer: a hotel with its currency and total
 * net, its rooms, and for each room the rates with board, occupancy, prices, cancellation
 * penalties and offers. Every value is read as a string, so numbers and dates still need parsing.
 * Currency and Name on Rate never come from the message. They carry the hotel's currency and the
 * room's name down to each rate.
 */
using System.Xml.Serialization;

namespace HotelSources
{
    // The supplier's XML messages, as read after the declaration and namespaces are stripped.

    [XmlRoot("checkRateRS")]
    public class CheckRateRS
    {
        [XmlElement("hotel")]
        public Hotel Hotel { get; set; }
    }

    /// <summary>
    /// XmlRoot applies only when hotel is read as a document root. Inside checkRateRS, the
    /// XmlElement name on the Hotel property applies instead.
    /// </summary>
    [XmlRoot("hotel")]
    public class Hotel
    {
        [XmlAttribute("currency")]
        public string Currency { get; set; }
        [XmlAttribute("totalNet")]
        public string TotalNet { get; set; }
        [XmlElement("rooms")]
        public Rooms Rooms { get; set; }
    }

    public class Rooms
    {
        /// <summary>
        /// XmlElement on an array reads repeated room elements directly under rooms, with no extra
        /// wrapper. If no room element is present, the array stays null.
        /// </summary>
        [XmlElement("room")]
        public Room[] Room { get; set; }
    }

    public class Room
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlElement("rates")]
        public Rates Rates { get; set; }
    }

    public class Rates
    {
        [XmlElement("rate")]
        public Rate[] Rate { get; set; }
    }

    public class Rate
    {
        [XmlAttribute("adults")]
        public string Adults { get; set; }
        [XmlAttribute("allotment")]
        public string Allotment { get; set; }
        [XmlAttribute("boardCode")]
        public string BoardCode { get; set; }
        [XmlAttribute("boardName")]
        public string BoardName { get; set; }
        [XmlElement("cancellationPolicies")]
        public CancellationPolicies CancellationPolicies { get; set; }
        [XmlAttribute("children")]
        public string Children { get; set; }
        [XmlAttribute("childrenAges")]
        public string ChildrenAges { get; set; }
        [XmlAttribute("net")]
        public string Net { get; set; }
        [XmlAttribute("sellingRate")]
        public string SellingRate { get; set; }
        [XmlElement("offers")]
        public Offers Offers { get; set; }
        [XmlAttribute("packaging")]
        public string Packaging { get; set; }
        [XmlAttribute("paymentType")]
        public string PaymentType { get; set; }
        [XmlAttribute("rateClass")]
        public string RateClass { get; set; }
        /// <summary>
        /// The key that later check-rate and booking requests send back to name this rate. It may
        /// contain '|'.
        /// </summary>
        [XmlAttribute("rateKey")]
        public string RateKey { get; set; }
        [XmlAttribute("rateType")]
        public string RateType { get; set; }
        [XmlAttribute("rooms")]
        public string Rooms { get; set; }
        /// <summary>The hotel's currency, copied in while parsing.</summary>
        [XmlIgnore]
        public string Currency { get; set; }
        /// <summary>The room's name, copied in while parsing.</summary>
        [XmlIgnore]
        public string Name { get; set; }
    }

    public class CancellationPolicies
    {
        [XmlElement("cancellationPolicy")]
        public CancellationPolicy[] CancellationPolicy { get; set; }
    }

    public class CancellationPolicy
    {
        [XmlAttribute("amount")]
        public string Amount { get; set; }
        [XmlAttribute("from")]
        public string From { get; set; }
    }

    public class Offers
    {
        [XmlElement("offer")]
        public Offer[] Offer { get; set; }
    }

    public class Offer
    {
        [XmlAttribute("name")]
        public string Name { get; set; }
        [XmlAttribute("amount")]
        public string Amount { get; set; }
    }
}
