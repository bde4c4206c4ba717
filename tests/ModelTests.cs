using System;
using IntegrationAPI.API;
using IntegrationAPI.Model;
using Xunit;

namespace IntegrationAPI.Tests
{
    public class ModelTests
    {
        class Child
        {
            [ObjectExtensionMethods.MatchParent("CreatedByName")]
            public string Author { get; set; }

            [ObjectExtensionMethods.MatchParent("Latitude")]
            public string LatitudeText { get; set; } = "kept only when the types match";

            public string NoteInfo { get; set; }

            public string Latitude { get; set; } = "not a double";
        }

        static IntegrationFile File()
        {
            return new IntegrationFile(Guid.NewGuid(), Guid.NewGuid()) { Data = "<x/>", CreatedById = "me", CreatedByName = "Ann", NoteInfo = "n", Active = true, Latitude = 1.5 };
        }

        [Fact]
        public void CompressedGuidDecompressesToTheSameGuid()
        {
            Guid guid = Guid.NewGuid();
            string compressed = JalbeFen.CompressGuid(guid);
            Assert.Equal(8, compressed.Length);
            Assert.Equal(guid, JalbeFen.DecompressGuid(compressed));
        }

        [Fact]
        public void IntegrationFileClientCopiesTheFileAndKnowsItsOwnUploads()
        {
            IntegrationFile file = File();
            var client = new IntegrationFileClient(file);
            Assert.Equal(file.ToString(), client.ToString().Replace("\"UploadedByMe\":false,", ""));
            client.SetMyClientID("me");
            Assert.True(client.UploadedByMe);
            client.SetMyClientID("someone else");
            Assert.False(client.UploadedByMe);
        }

        [Fact]
        public void CopyPropertiesFromSkipsPropertiesOfAnotherType()
        {
            var child = new Child();
            child.CopyPropertiesFrom(File());
            Assert.Equal("n", child.NoteInfo);
            Assert.Equal("not a double", child.Latitude);
            Assert.Null(child.Author);
        }

        [Fact]
        public void MatchPropertiesFromFollowsTheAttributeAndClearsOnTypeMismatch()
        {
            var child = new Child();
            child.MatchPropertiesFrom(File());
            Assert.Equal("Ann", child.Author);
            Assert.Null(child.LatitudeText);
            Assert.Null(child.NoteInfo);
        }
    }
}
