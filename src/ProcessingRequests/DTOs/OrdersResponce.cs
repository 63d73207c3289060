using Newtonsoft.Json;
using System;
using System.Collections.Generic;
namespace LormeDor.Plugins.Front.JoinLeader.ProcessingRequests.DTOs;

/// <summary>
/// Serialized as {"id","name"}; both values are set only through the constructor.
/// </summary>
public class DiscountType
    {
    public DiscountType(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

        /// <summary> Id </summary>
    [JsonProperty("id")]
        public Guid Id { get; set; }

    /// <summary> Название </summary> 
    [JsonProperty("name")]
    public string Name { get; set; }
    }

/// <summary>
/// An extra charge on an order, identified by its type id and carrying its sum.
/// </summary>
public class Surcharge
{
    /// <summary> Тип надбавки или сбора </summary>
    [JsonProperty("surchargesTypeId")]
    public Guid SurchargesTypeId {  get; set; }

    /// <summary> Сумма надбавки или сбора </summary> 
    [JsonProperty("sum")]
    public decimal Sum { get; set; }
}

/// <summary>
/// No JsonProperty attributes, so the JSON keys keep the property names IsCafeSessionOpen and
/// IsMain.
/// </summary>
public class TerminalStatus
{
    /// <summary> Признак того, что кафе-сессия открыта </summary>
    public bool IsCafeSessionOpen { get; set; }

    /// <summary> Главный ли это терминал </summary>
    public bool IsMain { get; set; }
}

/// <summary>
/// Has no members, so it serializes as an empty JSON object.
/// </summary>
public class Items
{

}

/// <summary>
/// The orders list starts empty rather than null, so an answer with no orders serializes as
/// "orders": [].
/// </summary>
public class OrdersResponce
{   
    /// <summary> Информация по одному заказу </summary>
    [JsonProperty("orders")]
    public List<Order> Orders { get; set; }

    /// <summary>
    /// Deserializing into this type replaces or fills the list created here.
    /// </summary>
    public OrdersResponce()
    {
        Orders = new List<Order>();
    }
}

/// <summary>
/// OpenTime is nullable and serializes as null when it is unknown; Waiter, Courier, Tables,
/// Payments and Items also stay null unless assigned.
/// </summary>
public class Order
{
    /// <summary> Guid заказа </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Сумма заказа по факту </summary> 
    [JsonProperty("resultSum")]
    public decimal ResultSum { get; set; }

    /// <summary> Официант, которому принадлежала сессия заказа </summary>
    [JsonProperty("waiter")]
    public Waiter Waiter { get; set; }

    /// <summary> Курьер </summary>
    [JsonProperty("courier")]
    public Courier Courier { get; set; }

    /// <summary> Время открытия заказа </summary> 
    [JsonProperty("openTime")]
    public DateTime? OpenTime { get; set; }

    /// <summary> Информация по столам </summary>
    [JsonProperty("tables")]
    public List<Table> Tables { get; set; }

    /// <summary> Номер заказа </summary>
    [JsonProperty("number")]
    public int Number { get; set; }

    /// <summary> Тип заказа </summary>
    [JsonProperty("orderType")]
    public string OrderType { get; set; }

    /// <summary> Информация об одной оплате </summary>
    [JsonProperty("payments")]
    public List<PaymentInOrder> Payments { get; set; }

    /// <summary> Информация об одном блюде </summary>
    [JsonProperty("items")]
    public List<ProductInOrder> Items { get; set; }

}

/// <summary>
/// One line of an order, with its modifiers, amount, price, resulting sum and the kitchen that
/// prepares it.
/// </summary>
public class ProductInOrder
{
    /// <summary>
    /// The lists are stored as passed, not copied, so later changes by the caller show up in this
    /// object.
    /// </summary>
    public ProductInOrder(bool deleted, ProductAsItem productAs, PrimaryComponent primaryComponent, decimal amount, 
                          List<AssignedModifier> assignedModifiers, List<CommonModifier> commonModifiers, 
                          decimal resultSum, decimal price, Kitchen kitchen)
    {
        Deleted = deleted;
        Product = productAs;
        PrimaryComponent = primaryComponent;
        Amount = amount;
        AssignedModifiers = assignedModifiers;
        CommonModifiers = commonModifiers;
        ResultSum = resultSum;
        Price = price;
        Kitchen = kitchen;
    }

    /// <summary> Признак того, что блюдо удалено </summary>
    [JsonProperty("deleted")]
    public bool Deleted { get; set; }

    /// <summary> Информация о продукте </summary>
    [JsonProperty("product")]
    public ProductAsItem Product { get; set; }

    /// <summary> Первоначальный ингредиент </summary>
    [JsonProperty("primaryComponent")]
    public PrimaryComponent PrimaryComponent { get; set; }

    /// <summary> Количество </summary> 
    [JsonProperty("amount")]
    public decimal Amount { get; set; }

    /// <summary> Данные о привязанном модификаторе </summary>
    [JsonProperty("assignedModifiers")]
    public List<AssignedModifier> AssignedModifiers { get; set; }

    /// <summary> Данные о не привязанном модификаторе </summary>
    [JsonProperty("commonModifiers")]
    public List<CommonModifier> CommonModifiers { get; set; }

    /// <summary> Сумма заказа по факту </summary>
    [JsonProperty("resultSum")]
    public decimal ResultSum { get; set; }

    /// <summary> Цена </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }

    /// <summary> Место приготовления </summary>
    [JsonProperty("kitchen")]
    public Kitchen Kitchen { get; set; }
}

/// <summary>
/// The place where a dish is cooked, serialized as {"id","name"}.
/// </summary>
public class Kitchen
{
    public Kitchen(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Название </summary> 
    [JsonProperty("name")]
    public string Name { get; set; } 
}

/// <summary>
/// The parameterless constructor leaves Id as Guid.Empty and Name as null.
/// </summary>
public class ProductAsItem
{
    public ProductAsItem()
    {
    }

    public ProductAsItem(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Название </summary>
    [JsonProperty("name")]
    public string Name { get; set; }
}

/// <summary>
/// The base component of a dish line, with its own price and resulting sum.
/// </summary>
public class PrimaryComponent
{
    public PrimaryComponent(Guid id, ProductAsItem product, decimal resultSum, decimal price)
    {
        Id = id;
        Product = product;
        ResultSum = resultSum;
        Price = price;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Информация о продукте </summary>
    [JsonProperty("product")]
    public ProductAsItem Product { get; set; }

    /// <summary> Сумма заказа по факту </summary>
    [JsonProperty("resultSum")]
    public decimal ResultSum { get; set; }

    /// <summary> Цена </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }
}

/// <summary>
/// A modifier attached to a product; the empty constructor leaves every field at its default, so
/// Deleted is false.
/// </summary>
public class AssignedModifier
{
    public AssignedModifier()
    {
    }

    public AssignedModifier(Guid id, ProductAsItem productAsItem, decimal resultSum, decimal price, bool deleted)
    {
        Id = id;
        Product = productAsItem;
        ResultSum = resultSum;
        Price = price;
        Deleted = deleted;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Информация о продукте </summary>
    [JsonProperty("product")]
    public ProductAsItem Product { get; set; }

    /// <summary> Сумма заказа по факту </summary>
    [JsonProperty("resultSum")]
    public decimal ResultSum { get; set; }

    /// <summary> Цена </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }

    /// <summary> Признак того, что блюдо удалено </summary>
    [JsonProperty("deleted")]
    public bool Deleted { get; set; }
}

/// <summary>
/// A modifier not attached to any product. It has price only, with no resulting sum or deleted
/// flag.
/// </summary>
public class CommonModifier
{
    public CommonModifier(Guid id, ProductAsItem productAsItem, decimal price)
    {
        Id = id;
        Product = productAsItem;
        Price = price;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Информация о продукте </summary>
    [JsonProperty("product")]
    public ProductAsItem Product { get; set; }

    /// <summary> Цена </summary>
    [JsonProperty("price")]
    public decimal Price { get; set; }
}

/// <summary>
/// Waiter and Courier have identical fields and JSON keys and are kept as separate types.
/// </summary>
public class Waiter
{
    public Waiter(Guid id, string name, string cellPhone, string code)
    {
        Id = id;
        Name = name;
        CellPhone = cellPhone;
        Code = code;
    }

    /// <summary> guid </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Имя </summary> 
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary> Номер телефона </summary> 
    [JsonProperty("cellPhone")]
    public string CellPhone { get; set; }

    /// <summary> Код пользователя </summary> 
    [JsonProperty("code")]
    public string Code { get; set; }
}

public class Courier
{
    public Courier(Guid id, string name, string cellPhone, string code)
    {
        Id = id;
        Name = name;
        CellPhone = cellPhone;
        Code = code;
    }

    /// <summary> guid </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Имя </summary> 
    [JsonProperty("name")]
    public string Name { get; set; }

    /// <summary> Номер телефона </summary> 
    [JsonProperty("cellPhone")]
    public string CellPhone { get; set; }

    /// <summary> Код пользователя </summary> 
    [JsonProperty("code")]
    public string Code { get; set; }
}

/// <summary>
/// A table in an order, serialized as {"id","number"}.
/// </summary>
public class Table
{
    public Table(Guid id, int number)
    {
        Id = id;
        Number = number;
    }

    /// <summary> Guid </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Номер </summary> 
    [JsonProperty("number")]
    public int Number { get; set; }
}

/// <summary>
/// One payment in an order: its sum and payment type.
/// </summary>
public class PaymentInOrder
{

    public PaymentInOrder(decimal sum, PaymentType type)
    {
        Sum = sum;
        Type = type;
    }

    /// <summary> Сумма </summary>
    [JsonProperty("sum")]
    public decimal Sum { get; set; }

    /// <summary> Тип оплаты </summary>
    [JsonProperty("type")]
    public PaymentType Type { get; set; }
}

/// <summary>
/// Serialized as {"id","name"}.
/// </summary>
public class PaymentType
{
    public PaymentType(Guid id, string name)
    {
        Id = id;
        Name = name;
    }

    /// <summary> Id </summary>
    [JsonProperty("id")]
    public Guid Id { get; set; }

    /// <summary> Название </summary>
    [JsonProperty("name")]
    public string Name { get; set; }
}
