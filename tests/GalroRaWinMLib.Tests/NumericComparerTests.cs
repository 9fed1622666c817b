/*
 * Sorts port names with NumericComparer and expects digit runs compared by value: COM2 before
 * COM10, ttyUSB2 before ttyUSB10, and /dev names before COM names.
 */
using System;
using GalroRa.WinMLib.Comparers;
using Xunit;

namespace GalroRaWinMLib.Tests
{
    public class NumericComparerTests
    {
        [Fact]
        public void PortNamesSortInNaturalOrder()
        {
            string[] ports = { "COM10", "/dev/ttyUSB10", "COM2", "/dev/ttyUSB2", "COM1", "COM02x" };
            Array.Sort(ports, new NumericComparer());
            Assert.Equal(new[] { "/dev/ttyUSB2", "/dev/ttyUSB10", "COM1", "COM2", "COM02x", "COM10" }, ports);
        }
    }
}
