/*
 * Carries progress for a status event: item count, current item index, a message and a status
 * text.
 */
using System;

namespace Ellalix.Cyrorel.Tools.AWI.Entities
{
    public class StatusChangeEventArgs : EventArgs
    {
        public int ItemsQty { get; set; }
        public int CurrentItem { get; set; }
        public string Message { get; set; }
        public String Status { get; set; }
    }
}
