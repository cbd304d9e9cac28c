/*
 * Tests ConfigFileParser on XML written to one temporary file. It covers which value wins when a
 * setting is both an attribute and an element, how Server splits into address and port, and which
 * Command Parameter entries become extra parameters. Each parse overwrites the file, and Dispose
 * deletes it.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using Zaltavex.ChipDna.Client;

namespace ChipDnaClient.Tests
{
    public class ConfigFileParserTests : IDisposable
    {
        private readonly string file = Path.GetTempFileName();

        private ConfigFileParser Parse(string xml)
        {
            File.WriteAllText(file, xml);
            return new ConfigFileParser(file);
        }

        [Fact]
        public void Settings_are_read_from_attributes_before_elements_and_the_server_is_split_at_its_colon()
        {
            // TerminalId is 1 as an attribute and 2 as an element, and 1 is expected. Server is
            // found although it is nested a level deeper. SaveReceipt accepts TRUE in upper case.
            var parser = Parse("<Any TerminalId=\"1\"><TerminalId>2</TerminalId><Nested><Server>host.example:1870</Server></Nested><SaveReceipt>TRUE</SaveReceipt></Any>");

            Assert.Equal("1", parser.TerminalId);
            Assert.Equal("host.example", parser.ConnectAddress);
            Assert.Equal("1870", parser.ConnectionPort);
            Assert.True(parser.SaveReceipt);
            Assert.Null(parser.SslHostName);
            // A Server value without a colon gives the whole value as the address.
            Assert.Equal("host.example", Parse("<Any><Server>host.example</Server></Any>").ConnectAddress);
        }

        [Fact]
        public void Command_parameters_are_preset_or_input_and_one_without_a_valid_type_is_skipped()
        {
            var parser = Parse(@"<ChipDnaClient>
                <Command name=""StartTransaction"">
                  <Parameter type=""preset"" default="":EMPTY:"">BATCH_REFERENCE</Parameter>
                  <Parameter type=""input"" description=""Tip"">GRATUITY</Parameter>
                  <Parameter type=""Preset"">DCC</Parameter>
                  <Parameter>AMOUNT_TYPE</Parameter>
                </Command>
              </ChipDnaClient>");

            // type="Preset" with a capital letter and a parameter with no type are both expected
            // to be dropped, so only exact "preset" and "input" are kept, in document order.
            var parameters = parser.GetExtraParameters("StartTransaction");
            Assert.Equal(new[] { "BATCH_REFERENCE", "GRATUITY" }, parameters.Select(p => p.Key));
            Assert.False(parameters[0].GetInput);
            // The :EMPTY: default is kept as written, not turned into an empty value while
            // parsing.
            Assert.Equal(":EMPTY:", parameters[0].DefaultValue);
            Assert.True(parameters[1].GetInput);
            Assert.Equal("Tip", parameters[1].Description);
            // A command with no Command element gives an empty list, not null.
            Assert.Empty(parser.GetExtraParameters("VoidTransaction"));
        }

        public void Dispose() => File.Delete(file);
    }
}
