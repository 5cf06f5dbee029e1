/*
 * Models an order read from a remote store's JSON as an immutable record. Each public property has
 * an init accessor over a readonly field and carries [JsonInclude], so System.Text.Json fills it
 * while deserializing. After that, nothing changes it; an object initializer or a with expression
 * produces a new instance instead. The record's Id goes to the BaseWooRemoteEntity base. The order
 * reaches the rest of the program through IRemoteOrdine, whose remote id and reference are derived
 * from Id and Number.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ALVERO.CalvoVo.Model.Mappings;
using ALVERO.CalvoVo.Model.Remote;

namespace ALVERO.CalvoVo.Model;

/// <summary>
/// Being a sealed record, two instances are equal when every field compares equal. The IList fields
/// compare by reference, so two orders holding separate lists with the same contents are not equal.
/// </summary>
public sealed record WooOrder(int Id) : BaseWooRemoteEntity(Id), IRemoteOrdine
{
    #region Fields

    /// <summary>
    /// Starts as WooOrderAnagrafica.Empty rather than null, so when the JSON has no billing object
    /// the Billing property still returns that instance. The same holds for _shipping.
    /// </summary>
    readonly WooOrderAnagrafica _billing = WooOrderAnagrafica.Empty;
    readonly string _cartHash;
    readonly WooNumeric _cartTax;
    readonly string _createdVia;
    readonly string _currency;
    readonly string _currencySymbol;
    /// <summary>
    /// Nullable, unlike _parentId below, so a missing customer id reads as null while a missing
    /// parent id reads as 0.
    /// </summary>
    readonly int? _customerId;
    readonly string _customerIpAddress;
    readonly string _customerNote;
    readonly string _customerUserAgent;
    /// <summary>
    /// The completion and payment times are nullable and stay null when not supplied, whereas the
    /// created and modified times fall back to default(DateTime) if absent.
    /// </summary>
    readonly DateTime? _dateCompletedGmt;
    readonly DateTime _dateCreatedGmt;
    readonly DateTime _dateModifiedGmt;
    readonly DateTime? _datePaidGmt;
    readonly WooNumeric _discountTax;
    readonly WooNumeric _discountTotal;
    readonly bool _isEditable;
    readonly bool _needsPayment;
    readonly bool _needsProcessing;
    readonly string _number;
    readonly string _orderKey;
    readonly int _parentId;
    readonly string _paymentMethod;
    readonly string _paymentMethodTitle;
    readonly Uri _paymentUrl;
    readonly bool _pricesIncludeTax;
    /// <summary>
    /// The list fields have no initializer, so any list absent from the JSON leaves its property
    /// null, and callers must check before enumerating.
    /// </summary>
    readonly IList<WooOrderRefund> _refunds;
    readonly WooOrderAnagrafica _shipping = WooOrderAnagrafica.Empty;
    readonly WooNumeric _shippingTax;
    readonly WooNumeric _shippingTotal;
    readonly WooOrderStatus _status;
    readonly WooNumeric _total;
    readonly WooNumeric _totalTax;
    readonly string _transactionId;
    readonly string _version;
    readonly IList<WooOrderCoupon> _couponLines;
    readonly IList<WooOrderFee> _feeLines;
    readonly IList<WooOrderLine> _lineItems;
    readonly IList<WooMetaData> _metaData;
    readonly IList<WooOrderShipping> _shippingLines;
    readonly IList<WooOrderTax> _taxLines;
    #endregion

    #region Interface Implementations
    /// <summary>
    /// Explicit implementation, reachable only through the interface; it boxes the int Id into an
    /// object.
    /// </summary>
    object IRemoteEntity.RemoteId => Id;
    /// <summary>
    /// Falls back to Id as text only when Number is null: an order with Number null and Id 42
    /// yields "42", while a non-null Number is returned unchanged.
    /// </summary>
    string IRemoteOrdine.Reference => Number ?? $"{Id}";
    #endregion

    [JsonInclude]
    public WooOrderAnagrafica Billing
    {
        get => _billing;
        init => _billing = value;
    }

    [JsonInclude]
    public string CartHash
    {
        get => _cartHash;
        init => _cartHash = value;
    }

    [JsonInclude]
    public WooNumeric CartTax
    {
        get => _cartTax;
        init => _cartTax = value;
    }

    [JsonInclude]
    public string CreatedVia
    {
        get => _createdVia;
        init => _createdVia = value;
    }

    [JsonInclude]
    public string Currency
    {
        get => _currency;
        init => _currency = value;
    }

    [JsonInclude]
    public string CurrencySymbol
    {
        get => _currencySymbol;
        init => _currencySymbol = value;
    }

    [JsonInclude]
    public int? CustomerId
    {
        get => _customerId;
        init => _customerId = value;
    }

    [JsonInclude]
    public string CustomerIpAddress
    {
        get => _customerIpAddress;
        init => _customerIpAddress = value;
    }

    [JsonInclude]
    public string CustomerNote
    {
        get => _customerNote;
        init => _customerNote = value;
    }

    [JsonInclude]
    public string CustomerUserAgent
    {
        get => _customerUserAgent;
        init => _customerUserAgent = value;
    }

    [JsonInclude]
    public DateTime? DateCompletedGmt
    {
        get => _dateCompletedGmt;
        init => _dateCompletedGmt = value;
    }

    [JsonInclude]
    public DateTime DateCreatedGmt
    {
        get => _dateCreatedGmt;
        init => _dateCreatedGmt = value;
    }

    [JsonInclude]
    public DateTime DateModifiedGmt
    {
        get => _dateModifiedGmt;
        init => _dateModifiedGmt = value;
    }

    [JsonInclude]
    public DateTime? DatePaidGmt
    {
        get => _datePaidGmt;
        init => _datePaidGmt = value;
    }

    [JsonInclude]
    public WooNumeric DiscountTax
    {
        get => _discountTax;
        init => _discountTax = value;
    }

    [JsonInclude]
    public WooNumeric DiscountTotal
    {
        get => _discountTotal;
        init => _discountTotal = value;
    }

    [JsonInclude]
    public bool IsEditable
    {
        get => _isEditable;
        init => _isEditable = value;
    }

    [JsonInclude]
    public bool NeedsPayment
    {
        get => _needsPayment;
        init => _needsPayment = value;
    }

    [JsonInclude]
    public bool NeedsProcessing
    {
        get => _needsProcessing;
        init => _needsProcessing = value;
    }

    /// <summary>
    /// Also feeds IRemoteOrdine.Reference, so leaving it null makes the reference fall back to Id.
    /// </summary>
    [JsonInclude]
    public string Number
    {
        get => _number;
        init => _number = value;
    }

    [JsonInclude]
    public string OrderKey
    {
        get => _orderKey;
        init => _orderKey = value;
    }

    [JsonInclude]
    public int ParentId
    {
        get => _parentId;
        init => _parentId = value;
    }

    [JsonInclude]
    public string PaymentMethod
    {
        get => _paymentMethod;
        init => _paymentMethod = value;
    }

    [JsonInclude]
    public string PaymentMethodTitle
    {
        get => _paymentMethodTitle;
        init => _paymentMethodTitle = value;
    }

    [JsonInclude]
    public Uri PaymentUrl
    {
        get => _paymentUrl;
        init => _paymentUrl = value;
    }

    [JsonInclude]
    public bool PricesIncludeTax
    {
        get => _pricesIncludeTax;
        init => _pricesIncludeTax = value;
    }

    /// <summary>
    /// A with expression copies this reference, so the copy and the original share one list, and
    /// changes to its items show in both.
    /// </summary>
    [JsonInclude]
    public IList<WooOrderRefund> Refunds
    {
        get => _refunds;
        init => _refunds = value;
    }

    [JsonInclude]
    public WooOrderAnagrafica Shipping
    {
        get => _shipping;
        init => _shipping = value;
    }

    [JsonInclude]
    public WooNumeric ShippingTax
    {
        get => _shippingTax;
        init => _shippingTax = value;
    }

    [JsonInclude]
    public WooNumeric ShippingTotal
    {
        get => _shippingTotal;
        init => _shippingTotal = value;
    }

    [JsonInclude]
    public WooOrderStatus Status
    {
        get => _status;
        init => _status = value;
    }

    [JsonInclude]
    public WooNumeric Total
    {
        get => _total;
        init => _total = value;
    }

    [JsonInclude]
    public WooNumeric TotalTax
    {
        get => _totalTax;
        init => _totalTax = value;
    }

    [JsonInclude]
    public string TransactionId
    {
        get => _transactionId;
        init => _transactionId = value;
    }

    [JsonInclude]
    public string Version
    {
        get => _version;
        init => _version = value;
    }

    [JsonInclude]
    public IList<WooOrderCoupon> CouponLines
    {
        get => _couponLines;
        init => _couponLines = value;
    }

    [JsonInclude]
    public IList<WooOrderFee> FeeLines
    {
        get => _feeLines;
        init => _feeLines = value;
    }

    [JsonInclude]
    public IList<WooOrderLine> LineItems
    {
        get => _lineItems;
        init => _lineItems = value;
    }

    [JsonInclude]
    public IList<WooMetaData> MetaData
    {
        get => _metaData;
        init => _metaData = value;
    }

    [JsonInclude]
    public IList<WooOrderShipping> ShippingLines
    {
        get => _shippingLines;
        init => _shippingLines = value;
    }

    [JsonInclude]
    public IList<WooOrderTax> TaxLines
    {
        get => _taxLines;
        // Like the other line lists, it is set once at construction and the record offers no way
        // to replace it afterwards, though the list itself stays mutable through IList.
        init => _taxLines = value;
    }
}
