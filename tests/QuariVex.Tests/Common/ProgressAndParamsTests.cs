/*
 * Covers two pieces of common code. NestedProgressObserver maps a child's progress into its
 * parent's range by weight, and SpecificParams stores typed device settings that can be saved to
 * XML and loaded back. A Recorder takes the root observer's place and logs every call.
 */
using System.Collections.Generic;
using VersionConverter.Common;
using VersionConverter.Common.Entities;
using Xunit;

namespace QuariVex.Tests.Common
{
    public class ProgressAndParamsTests
    {
        private class Recorder : IProgressObserver
        {
            public readonly List<(double Value, string Message)> Calls = new List<(double, string)>();
            /// <summary>
            /// -1 marks the message-only overload so that its calls can be told apart from real
            /// progress values.
            /// </summary>
            public void NotifyProgress(string message) => Calls.Add((-1, message));
            public void NotifyProgress(double progress, string message) => Calls.Add((progress, message));
        }

        [Fact]
        public void NestedObserverScalesStepsByWeightAndPrefixesMessages()
        {
            var root = new Recorder();
            var import = new NestedProgressObserver(root, 1);
            // There are two levels: import takes all of root's range (weight 1), and each child
            // takes half of import's range.
            var first = new NestedProgressObserver(import, 0.5) { ProgressMessagePrefix = "CardPart" };
            first.NotifyProgress(0.5, "Импорт карт");
            first.FinallyNotify();
            var second = new NestedProgressObserver(import, 0.5);
            second.NotifyProgress("Импорт лиц");

            // Traced: 0.5 of first's half of import's whole range is 0.5 × 0.5 × 1 = 0.25, and the
            // prefix is joined to the message with ": ".
            Assert.Equal((0.25, "CardPart: Импорт карт"), root.Calls[0]);
            // FinallyNotify reports first's share as complete, so root moves to 0.5, its full
            // weight, with a null message.
            Assert.Equal((0.5, null), root.Calls[1]);
            // A message-only call on the second child still reaches root with a progress value of
            // 0.5, where first left off, rather than -1.
            Assert.Equal((0.5, "Импорт лиц"), root.Calls[2]);
        }

        [Fact]
        public void SpecificParamsLoadExportXmlAndRoundTripThroughJson()
        {
            var device = new Device();
            // Config carries no type attribute, while ShortCut and ConfigMoved carry theirs.
            device.SpecificParams.Load("<SpecificParams><ShortCut type=\"Int32\">5</ShortCut><ConfigMoved type=\"Boolean\">true</ConfigMoved><Config>QUJD</Config></SpecificParams>");
            device.SpecificParams.WriteString("Host", "10.0.0.1");

            var copy = new Device();
            copy.SpecificParams.Load(device.SpecificParams.Save());

            // The Int32 value still reads back as the text "5" through ReadString.
            Assert.Equal("5", copy.SpecificParams.ReadString("ShortCut", null));
            Assert.True(copy.SpecificParams.ReadBool("ConfigMoved"));
            Assert.Equal("QUJD", copy.SpecificParams.ReadString("Config", string.Empty));
            Assert.Equal("10.0.0.1", copy.SpecificParams.ReadString("Host", null));
            // A key that is absent reads as false, or as the default passed in.
            Assert.False(copy.SpecificParams.ReadBool("Missing"));
            Assert.Equal("-", copy.SpecificParams.ReadString("Missing", "-"));
        }
    }
}
