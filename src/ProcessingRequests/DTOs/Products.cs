/*
 * Flat product record holding identity, type, measuring unit, category, local and foreign names
 * and descriptions, and four nutrition values.
 */
namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs
{
    public class Products
    {
        public string guid { get; set; }
        public string type { get; set; }
        public string measuringUnitName { get; set; }
        /// <summary>
        /// Price is held as text, unlike the decimal nutrition fields below.
        /// </summary>
        public string price { get; set; }
        public string name { get; set; }
        public string category { get; set; }
        public decimal foodValueCaloricity { get; set; }
        public decimal foodValueCarbohydrate { get; set; }
        public decimal foodValueProtein { get; set; }
        public decimal foodValueFat { get; set; }
        public string descriptionForeign { get; set; }
        public string foreignName { get; set; }
        public string description { get; set; }
    }
}
