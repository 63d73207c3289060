using System;
using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.DTOs
{
    /// <summary>
    /// A product as the back-office server lists it, with the cooking place type it is made at.
    /// </summary>
    public class ProductWithCookingPlaceType
    {
        [JsonProperty("id")]
        public Guid? Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("placeType")]
        public Guid? PlaceType { get; set; }
    }

    /// <summary>
    /// A cooking place type entity of the back-office server.
    /// </summary>
    public class CookingPlaceType
    {
        [JsonProperty("id")]
        public Guid? Id { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
