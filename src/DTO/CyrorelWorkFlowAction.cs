/*
 * Records one workflow step with its status, printer stage, timestamp, notes and responsible user.
 * As an array item it is written as WorkflowAction, and ActionDateTime, a value type, is always
 * present.
 */
namespace Ellalix.Cyrorel.Tools.AWI.DTO
{
    using System;
    using System.Xml.Serialization;

    [Serializable]
    [XmlType(TypeName = "WorkflowAction")]
    public class CyrorelWorkFlowAction
    {
        [XmlElement(Order = 0)]
        public string Status { get; set; }

        [XmlElement(Order = 1)]
        public string PrinterStage { get; set; }

        [XmlElement(Order = 2)]
        public DateTime ActionDateTime { get; set; }

        [XmlElement(Order = 3)]
        public string Notes { get; set; }

        [XmlElement(Order = 4)]
        public string ResponsibleUser { get; set; }
    }
}
