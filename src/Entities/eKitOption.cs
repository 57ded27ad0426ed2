/*
 * Kit options; either is zero and therefore the default value.
 */
namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public enum eKitOption
    {
        either,
        onlyInKit,
        isKit
    }
}
