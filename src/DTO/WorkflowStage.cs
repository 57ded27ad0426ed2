/*
 * Describes one workflow stage, linking it by id to a workflow and a meaning and giving separate
 * PrinterStage and CustomerStage texts, with no logic.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    [Serializable]
    public class WorkflowStage
    {
        public Guid WorkflowStageId { get; set; }
        public Guid WorkflowId { get; set; }
        public Guid WorkflowMeaningId { get; set; }
        public string PrinterStage { get; set; }
        public string CustomerStage { get; set; }
        public string Department { get; set; }
        public string Description { get; set; }
        public string Meaning { get; set; }
    }
}
