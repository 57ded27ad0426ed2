/*
 * Pairs a rule with a control file generator as two settable properties, with no logic.
 */
using Ellalix.Cyrorel.Tools.AWI.ControlFiles;
using Ellalix.Cyrorel.Tools.AWI.Entities;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    public class RuleControlFile
    {
        public Entities.Rule Rule { get; set; }
        public IControlFileGenerator Control { get; set; }
    }
}
