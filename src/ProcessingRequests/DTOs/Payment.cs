using Newtonsoft.Json;
using System;

namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    /// <summary>
    /// paymentTypeKind may be left null, since the field is optional.
    /// </summary>
    [Serializable]
    public class Payment
    {
        /// <summary>
        /// Вид оплаты. Возможные значения: "Card","Cash","Credit","External","Voucher","Fidelity","Bonus","SalaryDeduction", "Debt". Необязательное поле
        /// </summary>
        public string paymentTypeKind {  get; set; }

        /// <summary>
        /// Имя
        /// </summary>
        public string name { get; set; }

        /// <summary>
        /// Guid типа платежа
        /// </summary>
        public string paymentTypeId { get; set; }
    }
}
