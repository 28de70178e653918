using System;
using System.Collections.Generic;
using HotelBookingEngine;

namespace Core
{
    /// <summary>One room's penalty while the penalties of a room combination are merged.</summary>
    public class CommonCancelPolicy
    {
        public decimal Amount { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public string Room { get; set; }
    }

    public static class CancelPolicy
    {
        /// <summary>
        /// Sets the penalty's window, from the supplier's date moved earlier by the agent's
        /// prepayment deadline (never before today) to `to`, and adds it to list.
        /// </summary>
        public static void getCancelPolicyDeadLine(ref CancelPenaltyType penalty, Agent agent, DateTime from, DateTime to, string traceId, string supplier, ref List<CancelPenaltyType> list)
        {
            DateTime start = from.AddDays(-agent.PrePaymentDeadline);
            penalty.Start = start.Date < DateTime.Now.Date ? DateTime.Now.Date : start;
            penalty.End = to;
            list.Add(penalty);
        }

        /// <summary>One penalty for the whole stay, from today to date.</summary>
        public static void getDefaultCancelPolicy(ref CancelPenaltiesType penalties, DateTime date)
        {
            penalties.CancelPenalties = new[]
            {
                new CancelPenaltyType
                {
                    AmountPercent = new AmountPercentType { BasisType = AmountPercentTypeBasisType.FullStay },
                    Start = DateTime.Now.Date,
                    End = date
                }
            };
        }
    }
}
