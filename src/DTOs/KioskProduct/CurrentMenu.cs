/*
 * Newtonsoft.Json mapping for a current-menu document. The attributes bind each property to a
 * fixed JSON key, so renaming a C# property leaves the wire format unchanged. Groups and products
 * are typed, while dishes, packages and the promo dish stay untyped objects.
 */
using System.Collections.Generic;
using Newtonsoft.Json;


namespace ObriRel.DranoLia.DTOs.KioskProduct
{
    public class CurrentMenu
    {
        [JsonProperty("dishes")]
        public List<object> Dishes { get; set; }

        [JsonProperty("dishPackages")]
        public List<object> DishPackages { get; set; }

        [JsonProperty("groups")]
        public List<Group> Groups { get; set; }

        [JsonProperty("products")]
        public List<ProductCurrentMenu> Products { get; set; }

        [JsonProperty("promoDish")]
        public object PromoDish { get; set; }
    }

    public class Group
    {
        /// <summary>
        /// Group keys are capitalised, unlike the menu's own keys.
        /// </summary>
        [JsonProperty("Oid")]
        public string Oid { get; set; }

        [JsonProperty("Code")]
        public string Code { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("Params")]
        public Params Params { get; set; }
    }

    public class Params
    {
    }
}
