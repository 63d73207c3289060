using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary> Класс с описанием брони </summary>
    public class Reserve
    {
        /// <summary> Id терминала </summary>
        [JsonProperty("terminalGroupId")]
        public Guid? TerminalGroupId { get; set; }

        /// <summary> Список гуидов столиков </summary>
        [JsonProperty("tableId")]
        public string TableID { get; set; }

        /// <summary> Список блюд </summary>
        [JsonProperty("items")]
        public List<ItemInOrder> Items { get; set; }

        /// <summary> Guid резерва </summary> 
        [JsonProperty("id")]
        public Guid? Guid { get; set; }

        /// <summary> Гость </summary>
        [JsonProperty("guest")]
        public Guest Guest { get; set; }

        /// <summary> Номер брони </summary>
        [JsonProperty("number")]
        public string Number { get; set; }

        /// <summary> Добавляемый комментарий к резерву </summary>
        [JsonProperty("comment")]
        public string Comment { get; set; }

        /// <summary> Список платежей </summary>
        [JsonProperty("payments")]
        public List<PaymentItem> Payments { get; set; }

        /// <summary> Id официанта </summary>
        [JsonProperty("waiterId")]
        public string waiter { get; set; }
    }

    /// <summary>
    /// Guid is nullable, so a guest without an id serializes as "guid": null, while Coins defaults
    /// to 0.
    /// </summary>
    public class Guest
    {
        /// <summary> Guid гостя </summary>
        [JsonProperty("guid")]
        public Guid? Guid { get; set; }

        /// <summary>
        /// Количество бонусов на счету карты
        /// </summary>
        [JsonProperty("coins")]
        public int Coins { get; set; }

        /// <summary> Фамилия Имя </summary>
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
