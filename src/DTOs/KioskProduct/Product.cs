using System;
using Newtonsoft.Json;

namespace ObriRel.DranoLia.DTOs.KioskProduct
{
    /// <summary>
    /// A product of the kiosk's current menu: its front id and article number.
    /// </summary>
    public class ProductCurrentMenu
    {
        [JsonProperty("id")]
        public Guid Id { get; set; }

        [JsonProperty("number")]
        public string Number { get; set; }
    }
}
