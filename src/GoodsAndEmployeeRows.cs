/*
 * Defines immutable rows that System.Text.Json reads and writes as camelCase JSON: per-document
 * item movements, per-item quantity and sum turnover, and per-employee payroll totals with
 * personal details. Each positional parameter becomes a property whose JSON key is fixed by its
 * attribute, so renaming a parameter leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace Tunnel;

/// <summary>
/// One movement line that pairs money columns with quantity columns; the date stays a string, so no
/// date parsing happens here.
/// </summary>
internal sealed record ItemHistRow(
    [property: JsonPropertyName("date")]    string date,
    [property: JsonPropertyName("docType")] string docType,
    [property: JsonPropertyName("docNum")]  string docNum,
    [property: JsonPropertyName("account")] string account,
    [property: JsonPropertyName("dt")]      double dt,
    [property: JsonPropertyName("kt")]      double kt,
    [property: JsonPropertyName("qtyDt")]   double qtyDt,
    [property: JsonPropertyName("qtyKt")]   double qtyKt);

/// <summary>
/// Quantity and sum columns run open, in, out, close; nothing here checks that close equals open
/// plus in minus out.
/// </summary>
internal sealed record GoodsRow(
    [property: JsonPropertyName("nomRef")]   string nomRef,
    [property: JsonPropertyName("name")]     string name,
    [property: JsonPropertyName("account")]  string account,
    [property: JsonPropertyName("unit")]     string unit,
    [property: JsonPropertyName("ikpu")]     string ikpu,
    [property: JsonPropertyName("service")]  bool   service,
    [property: JsonPropertyName("vat")]      string vat,
    [property: JsonPropertyName("qtyOpen")]  double qtyOpen,
    [property: JsonPropertyName("qtyIn")]    double qtyIn,
    [property: JsonPropertyName("qtyOut")]   double qtyOut,
    [property: JsonPropertyName("qtyClose")] double qtyClose,
    [property: JsonPropertyName("sumOpen")]  double sumOpen,
    [property: JsonPropertyName("sumIn")]    double sumIn,
    [property: JsonPropertyName("sumOut")]   double sumOut,
    [property: JsonPropertyName("sumClose")] double sumClose);

/// <summary>
/// Trailing parameters carry defaults, so JSON lacking those keys still deserializes, giving empty
/// strings and zero salary.
/// </summary>
internal sealed record EmployeeRow(
    [property: JsonPropertyName("physRef")]  string physRef,
    [property: JsonPropertyName("name")]     string name,
    [property: JsonPropertyName("position")] string position,
    [property: JsonPropertyName("department")] string department,
    [property: JsonPropertyName("accrued")] double accrued,
    [property: JsonPropertyName("paid")] double paid,
    [property: JsonPropertyName("balance")] double balance,
    [property: JsonPropertyName("fireDate")] string fireDate = "",
    [property: JsonPropertyName("inn")] string inn = "",
    [property: JsonPropertyName("pinfl")] string pinfl = "",
    [property: JsonPropertyName("birthDate")] string birthDate = "",
    [property: JsonPropertyName("hireDate")] string hireDate = "",
    [property: JsonPropertyName("employmentType")] string employmentType = "",
    [property: JsonPropertyName("salary")] long salary = 0L);
