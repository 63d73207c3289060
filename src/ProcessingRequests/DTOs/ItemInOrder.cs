using Newtonsoft.Json;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    // ТАБЛИЦА СОСТАВА БРОНИРОВАНИЯ. GUID БЛЮДА, ЗАЯВЛЕННОГО ГОСТЕМ
    public class ItemInOrder
    {
        /// <summary>
        /// Тип позиции. Возможные значения: "product","compositeItem"
        /// </summary>
        public string type { get; set; }

        /// <summary>
        /// Количество
        /// </summary>
        public decimal amount { get; set; }

        /// <summary>
        /// Guid блюда
        /// </summary>
        public string productId {  get; set; }
    }
}
