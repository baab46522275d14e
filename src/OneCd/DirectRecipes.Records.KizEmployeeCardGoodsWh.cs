using System.Collections.Generic;

namespace Tunnel.OneCd;

public static partial class DirectRecipes
{
    /// <summary>Построчная расшифровка маркированных КИЗ по документам
    /// поступления (→ «Список КИЗ»).</summary>
    public sealed record KizLineItem(
        string docGuid,       // гид документа
        string docNum,        // номер
        string docDate,       // дата документа
        bool posted,          // проведён
        string cpName,        // наименование поставщика
        string cpInn,         // ИНН поставщика
        int lineNo,           // порядок товара в документе
        string itemName,      // наименование товара
        double qty,           // количество товара в документе
        int kizCount,         // сколько кодов привязано к строке
        string packType,      // тип упаковки
        List<string> codes);  // сами коды

    /// <summary>Документ-контейнер с признаком маркировки.</summary>
    public sealed record KizDocItem(
        string docGuid, string docNum, string docDate,
        bool hasMarking,      // есть маркировка
        int kizCount);        // количество КИЗ

    /// <summary>
    /// Lines and documents come back as two separate lists; a line belongs to a document only
    /// through the shared docGuid, so match on that value and not on list position. Both records
    /// carry their own kizCount: per line it counts the codes tied to that row, per document it is
    /// the document's marking-code total. Dates are kept as strings, so sort or compare them only
    /// after parsing.
    /// </summary>
    public sealed record KizLinesResult(
        List<KizLineItem> lines, List<KizDocItem> docs);

    /// <summary>Карточка сотрудника: ФИО, должность, подразделение,
    /// даты приёма/увольнения, оклад, форма занятости.</summary>
    public sealed record EmployeeCardItem(
        string physRef,       // гид ссылки Сотрудники
        string fullName,      // ФИО физлица
        string position,      // должность
        string department,    // подразделение
        string hireDate,      // дата приёма
        string fireDate,      // дата увольнения
        long salary,          // оклад
        string employmentType); // форма занятости

    /// <summary>
    /// Rows are held in a list inside a record. Dates stay strings, and an empty fireDate cannot be
    /// read as meaning the employee is still on staff unless the query that fills it guarantees
    /// this.
    /// </summary>
    public sealed record EmployeesCardResult(List<EmployeeCardItem> rows);

    /// <summary>Остатки товаров по складам 1С.</summary>
    public sealed record GoodsWhItem(
        string account,       // счёт 1С
        string warehouse,     // склад
        string nomRef,        // гид ссылки Номенклатуры
        string nomName,       // наименование товара
        string unit,          // базовая единица учёта
        double qty,           // количество
        long sumK,            // стоимость запаса, копейки
        long avgCostK,        // себестоимость за единицу, копейки
        long lastPurchasePriceK, // цена последней закупки за единицу, копейки
        string lastPurchaseDate, // дата последней закупки
        long lastSalePriceK,  // цена последней продажи за единицу, копейки
        string lastSaleDate); // дата последней продажи
}
