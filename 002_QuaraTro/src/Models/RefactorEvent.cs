/*
 * Plain data holder pairing an element id and type label with old and new string values.
 */
using System;

namespace QuaraTro.Models
{
    public class RefactorEvent
    {
        public int ElementId { get; set; }
        public string Type { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
    }
}
