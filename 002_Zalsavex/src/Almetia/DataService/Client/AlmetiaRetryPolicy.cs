/*
 * Sets the SignalR reconnect delay to twice the elapsed reconnect time, capped at 30 seconds, and
 * never stops retrying.
 */
using System;

using Microsoft.AspNetCore.SignalR.Client;

namespace Almetia.DataService.Client
{
    public class AlmetiaRetryPolicy : IRetryPolicy
    {
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            double MaxSeconds = 15;
            double Multiplier = 2;

            // For example, 4 s elapsed gives an 8 s delay; from 15 s on, the delay stays at 30 s.
            return TimeSpan.FromSeconds(Multiplier * Math.Min(retryContext.ElapsedTime.TotalSeconds, MaxSeconds));
        }
    }
}
