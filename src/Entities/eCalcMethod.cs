/*
 * Same names and order as PricingEngineMethod, so a numeric cast maps between them.
 */
namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public enum eCalcMethod
    {
        UOM,
        Calculator,
        PriceBreaks,
        Spreadsheet,
        Plugin
    }
}
