/*
 * Supplies fixed placeholder text and splits it into sentence or word lists for test views.
 */
using System;
using System.Collections.Immutable;

namespace Telvonex.UI.Components.TestAppCore
{
    static class LoremIpsumHelper
    {
        public static string Text =>
            "Lorem ipsum dolor sit amet, consectetur adipiscing elit. Quisque porta quis eros id mattis.\r\n" +
            "Pellentesque eu bibendum neque. Etiam mi elit, consectetur sed lobortis a, egestas a tortor. \r\n" +
            "Etiam nec lectus ac felis venenatis pellentesque. \r\n" +
            "Mauris porttitor, sem ut laoreet suscipit, turpis urna viverra quam, nec bibendum lacus mauris euismod turpis.";

        public static IImmutableList<string> GetSentences()
        {
            // Splitting at ". " and newlines drops those periods, but the first line ends ".\r\n",
            // so "Quisque porta quis eros id mattis." keeps its period.
            return Text.Split(new[] { ". ", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToImmutableArray();
        }

        public static IImmutableList<string> GetWords()
        {
            // Punctuation and whitespace act as separators and empty pieces are removed, so "elit.
            // Quisque" yields just "elit" and "Quisque".
            return Text.Split(new[] { ".", " ", ",", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToImmutableArray();
        }
    }
}
