/*
 * Calls Templates directly on the add-in's source template folder and checks the filled XML as
 * text: optional blocks appear only when their values are given, and no "{" of a placeholder is
 * left. It also checks that FindMessageId returns the first MessageId in raw XML or null. It
 * further checks that GuidGenerator makes version 1 GUIDs whose embedded time follows the given
 * clock; the Timestamp helper reads that time back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Allabex.Smev3Producer.Addin;
using Xunit;

namespace Smev3Producer.Tests
{
    /// <summary>The shipped message templates as Templates fills them, the message id search and the time-based GUIDs.</summary>
    public class TemplateTests
    {
        /// <summary>
        /// Builds Templates over the repository's Templates folder with the given exchange version
        /// and the SOAP 1.1 envelope namespace.
        /// </summary>
        static Templates Templates(string version) =>
            new Templates(Smev3Channel.TemplatesDir, version, "http://schemas.xmlsoap.org/soap/envelope/");

        [Theory]
        [InlineData("1.1")]
        [InlineData("1.2")]
        [InlineData("1.3")]
        public void GetRequestRequestCarriesTheSelectorOnlyWhenItHasTwoParts(string version)
        {
            // A one-element selector such as ALL must add no NamespaceURI. The two-element one
            // fills NamespaceURI and RootElementLocalName in that order, and node-2 fills NodeID.
            var all = Templates(version).GetRequestRequest("2024-01-01T00:00:00", new[] { "ALL" });
            var selected = Templates(version).GetRequestRequest("2024-01-01T00:00:00", new[] { "urn://ns", "Root" }, "node-2");

            Assert.Contains($"message-exchange/types/{version}\"", all);
            Assert.DoesNotContain("NamespaceURI", all);
            Assert.DoesNotContain("{", all);
            Assert.Contains("<stb:NamespaceURI>urn://ns</stb:NamespaceURI><stb:RootElementLocalName>Root</stb:RootElementLocalName>", selected);
            Assert.Contains("<stb:NodeID>node-2</stb:NodeID>", selected);
        }

        [Fact]
        public void SendResponseRequestHoldsContentSignatureAndAttachmentListsOnlyWhenGiven()
        {
            // A null signature and empty lists: MessagePrimaryContent must be followed directly by
            // the closing SenderProvidedResponseData, so no signature or list element was added.
            var plain = Templates("1.2").SendResponseRequest("id-1", "reply-1", "<A/>", null, new List<RefAttachmentHeader>(), new List<AttachmentHeader>());
            var full = Templates("1.2").SendResponseRequest("id-1", "reply-1", "<A/>", "c2ln",
                new List<RefAttachmentHeader> { new RefAttachmentHeader { FileUuid = "u-1", FileHash = "h", FileMime = "application/pdf", FileSign = "s" } },
                new List<AttachmentHeader> { new AttachmentHeader { ContentId = "c-1", MimeType = "text/plain", SignaturePkcs7 = "p7" } });

            Assert.Contains("<ns2:MessageID>id-1</ns2:MessageID><ns2:To>reply-1</ns2:To><stb:MessagePrimaryContent><A/></stb:MessagePrimaryContent></ns2:SenderProvidedResponseData>", plain);
            Assert.DoesNotContain("{", plain);
            Assert.Contains("<stb:PersonalSignature>c2ln</stb:PersonalSignature>", full);
            Assert.Contains("<stb:RefAttachmentHeaderList><stb:RefAttachmentHeader><stb:uuid>u-1</stb:uuid>", full);
            Assert.Contains("<stb:AttachmentHeaderList><stb:AttachmentHeader><stb:contentId>c-1</stb:contentId>", full);
            // The attachment's ContentId c-1 must also appear as a cid: reference.
            Assert.Contains("href=\"cid:c-1\"", full);
            Assert.DoesNotContain("{", full);
        }

        /// <summary>
        /// The first row holds two MessageId elements; the prefixed one comes first in the text and
        /// must win over ffff. The second row has none and must give null.
        /// </summary>
        [Theory]
        [InlineData("<x><ns2:MessageMetadata><ns2:MessageId>7d0c6a1e-3b2f-11ef-8000-0242ac120002</ns2:MessageId></ns2:MessageMetadata><MessageId>ffff</MessageId></x>", "7d0c6a1e-3b2f-11ef-8000-0242ac120002")]
        [InlineData("<ns2:GetRequestResponse/>", null)]
        public void FindMessageIdTakesTheFirstMessageId(string xml, string id)
        {
            Assert.Equal(id, Allabex.Smev3Producer.Addin.Templates.FindMessageId(xml));
        }

        [Fact]
        public void TimeBasedGuidsAreVersionOneAndFollowTheClock()
        {
            // Two UTC instants one second apart. Version 1 timestamps count 100-ns intervals, the
            // same unit as DateTime ticks, so their difference must be 10,000,000.
            var earlier = GuidGenerator.GenerateTimeBasedGuid(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            var later = GuidGenerator.GenerateTimeBasedGuid(new DateTime(2024, 1, 1, 0, 0, 1, DateTimeKind.Utc));
            var now = GuidGenerator.GenerateTimeBasedGuid();

            // Character 14 of the text form is the version digit, the first of the third group.
            Assert.All(new[] { earlier, later, now }, g => Assert.Equal('1', g.ToString()[14]));
            Assert.True(Timestamp(earlier) < Timestamp(later));
            Assert.Equal(TimeSpan.FromSeconds(1).Ticks, Timestamp(later) - Timestamp(earlier));
            // The timestamp counts from 15 October 1582, the version 1 epoch, so adding it as
            // ticks to that date must land within a minute of now.
            Assert.InRange(new DateTime(1582, 10, 15).AddTicks(Timestamp(now)), DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        /// <summary>The 60-bit time of a version 1 GUID, from its text (time_hi, time_mid, time_low).</summary>
        static long Timestamp(Guid guid)
        {
            var text = guid.ToString();
            // The text groups are time_low (0–7), time_mid (9–12) and the version plus time_hi
            // (14–17). Starting at 15 drops the version digit, and the pieces joined high to low
            // give 15 hex digits, 60 bits.
            return Convert.ToInt64(text.Substring(15, 3) + text.Substring(9, 4) + text.Substring(0, 8), 16);
        }
    }
}
