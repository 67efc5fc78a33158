/*
 * Pairs a report reason's numeric id with its text.
 */
using Prism.Mvvm;

namespace ObroLio.Resources.Models
{
    internal class ReportReasonModel
    {
        public int id { get; set; }

        public string? reason { get; set; }

    }
}
