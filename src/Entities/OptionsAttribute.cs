/*
 * Pairs a rule attribute with a description and a checked flag, with no logic of its own.
 */
using System;
using Ellalix.Cyrorel.Tools.AWI.DTO;
using Ellalix.Cyrorel.Tools.AWI.Util;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
	public class OptionsAttribute
	{
		public bool Check { get; set; }
		public RuleAttribute Attribute { get; set; }
        public string Description { get; set; }
    }
}
