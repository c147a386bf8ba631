/*
 * Fetches the pro pricing settings from the hub's public pricing endpoint and turns them into a
 * display string. FetchAsync reads the hub base URL from the app config, or uses a built-in
 * default when that value is blank, and deserializes the JSON reply into ProPricing. Any
 * exception, such as the 8 second timeout, a non-success status or bad JSON, yields null instead.
 * Format then renders the price with a currency symbol or code.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace TorviLia.Services
{
    public class ProPricing
    {
        public bool enabled { get; set; }
        public int price { get; set; }
        public string currency { get; set; } = "EUR";
        public bool allowOnetime { get; set; }
        public bool allowSub { get; set; }
    }

    public static class PricingService
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };

        public static async Task<ProPricing?> FetchAsync()
        {
            try
            {
                var cfg = App.Config;
                string baseUrl = string.IsNullOrWhiteSpace(cfg.HubUrl) ? "https://hub.example" : cfg.HubUrl;
                string url = baseUrl.TrimEnd('/') + "/api/public-pricing";
                return await _http.GetFromJsonAsync<ProPricing>(url);
            }
            catch { return null; }
        }

        public static string Format(ProPricing p)
        {
            // Cents -> major unit, unless currency is zero-decimal (JPY/KRW/CLP/VND).
            bool zeroDec = p.currency is "JPY" or "KRW" or "CLP" or "VND";
            // For example, price 1999 in EUR becomes 19.99m and formats as "19.99 €" under an
            // English culture. Price 500 in JPY stays 500 and, since JPY has no symbol arm,
            // formats as "500 JPY".
            decimal amt = zeroDec ? p.price : p.price / 100m;
            string sym = p.currency switch
            {
                "EUR" => "€",
                "USD" => "$",
                "GBP" => "£",
                _ => ""
            };
            string num = amt.ToString(zeroDec ? "0" : "0.00", System.Globalization.CultureInfo.CurrentCulture);
            return sym == "" ? $"{num} {p.currency}" : $"{num} {sym}";
        }
    }
}
