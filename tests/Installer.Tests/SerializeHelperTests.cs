/*
 * Checks SerializeHelper.DeserializeXml, which turns an XML string into an object of the given
 * type. Well-formed XML fills the properties. On broken XML the helper throws a plain Exception
 * with a fixed message and keeps the underlying error as InnerException.
 */
using Installer.Helpers;
using System;
using Xunit;

namespace Installer.Tests
{
    public class SerializeHelperTests
    {
        public class Sample
        {
            public string Name { get; set; }
            public int Count { get; set; }
        }

        [Fact]
        public void DeserializeXml_ReadsObject()
        {
            var sample = SerializeHelper.DeserializeXml<Sample>("<?xml version=\"1.0\" encoding=\"utf-16\"?><Sample><Name>photo</Name><Count>3</Count></Sample>");

            Assert.Equal("photo", sample.Name);
            Assert.Equal(3, sample.Count);
        }

        [Fact]
        public void DeserializeXml_WrapsErrors()
        {
            // Truncated XML, for which the inner error is an InvalidOperationException.
            var error = Assert.Throws<Exception>(() => SerializeHelper.DeserializeXml<Sample>("<Sample><Name>"));

            Assert.Equal("Error deserialization XML", error.Message);
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }
    }
}
