/*
 * Checks the conversion of "io,type,join,name" signal lines into join JSON. A helper passes the
 * lines with type Main and version 3, requires a return value of 1, and converts CRLF to LF so the
 * expected text matches on any platform. The tests cover the full output, dropped lines, duplicate
 * joins and bad numbers.
 */
using System;
using System.Collections.Generic;
using CmCvtBinCs;
using Xunit;

namespace Tests
{
    public class CvtSymbolToJsonTests
    {
        private static string Convert(params string[] lines)
        {
            string json = "";
            Assert.Equal(1, CvtSymbolToJson.ConvertSymbolToJson(new List<string>(lines), "Main", 3, ref json));
            return json.Replace("\r\n", "\n");
        }

        [Fact]
        public void ConvertsSignalLinesToTheProgramsJoins()
        {
            // Traced: "0,4,1,Room_Name" is io 0 (input), type 4 (serial), join 1, and appears
            // lower-cased; "1,2,3,Level" is an output analog on join 3.
            string json = Convert("0,1,5,Power", "0,4,1,Room_Name", "1,2,3,Level", "1,1,5,Power_Fb");

            Assert.Equal(@"{
  ""Type"": ""Main"",
  ""Version"": ""3"",
  ""JoinInformation"": {
    ""Inputs"": {
      ""Digitals"": {
        ""5"": {
          ""Name"": ""power""
        }
      },
      ""Analogs"": {},
      ""Serials"": {
        ""1"": {
          ""Name"": ""room_name""
        }
      }
    },
    ""Outputs"": {
      ""Digitals"": {
        ""5"": {
          ""Name"": ""power_fb""
        }
      },
      ""Analogs"": {
        ""3"": {
          ""Name"": ""level""
        }
      },
      ""Serials"": {}
    }
  }
}".Replace("\r\n", "\n"), json);
        }

        [Fact]
        public void DropsLinesOfOtherShapesDirectionsAndKinds()
        {
            // The five-line input must yield the same JSON as this single valid line.
            string expected = Convert("0,1,5,Power");

            // Five fields (a comma in the name), three fields, io 2, type 3.
            Assert.Equal(expected, Convert("0,1,6,Power,On", "0,1,7", "2,1,8,Up", "0,3,9,Down", "0,1,5,Power"));
        }

        [Fact]
        public void RepeatedJoinOfOneDirectionAndKindThrows()
        {
            // The same join number in another direction or kind is fine.
            Convert("0,1,5,A", "1,1,5,B", "0,2,5,C");

            // A second name for the same io, type and join throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Convert("0,1,5,A", "0,1,5,B"));
        }

        [Fact]
        public void NonNumericFieldThrows()
        {
            // A non-numeric io field throws FormatException instead of dropping the line.
            Assert.Throws<FormatException>(() => Convert("in,1,5,Power"));
        }
    }
}
