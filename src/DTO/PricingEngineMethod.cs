/*
 * Pricing methods with the same names and order as eCalcMethod, so numeric values match.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public enum PricingEngineMethod
    {
        UOM,
        Calculator,
        PriceBreaks,
        Spreadsheet,
        Plugin
    }
}
