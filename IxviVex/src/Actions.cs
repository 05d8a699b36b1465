using System;
using Act.Framework.Opportunities;

namespace IxviVex
{
    /// <summary>
    /// Opportunity actions used by the field writers.
    /// </summary>
    public static class Actions
    {
        /// <summary>
        /// Moves the opportunity to the stage; the record is saved by its Update.
        /// </summary>
        public static void MoveToStage(Opportunity opportunity, Stage stage) => opportunity.Stage = stage;
    }

    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string text, string other) => string.Equals(text, other, StringComparison.OrdinalIgnoreCase);
    }
}
