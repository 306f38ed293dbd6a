/*
 * Builds AMF0 messages in memory, writes each to a temp file and checks the text
 * AmfFileDecoder.AMFDecode returns for a given bin type. Obj gives the key/value pairs of an
 * object, and Message turns each value into one body, with Value and Utf writing the bytes. Decode
 * runs the message through a temp file so that FileToStream and the deserializer are both
 * exercised. Other tests cover the file being closed, empty input and exceptions reaching the
 * caller.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using testAMF;
using Xunit;

namespace testAMF.Tests
{
    public class AmfFileDecoderTests
    {
        [Fact]
        public void Type1ReadsSecretKeyLevelAndAuthSecret()
        {
            // The ints are written as AMF0 doubles, so the expected "3" means the level is printed
            // without a fraction, between secretKey and authSecret and joined by "///".
            Assert.Equal("K///3///A", Decode(1, Obj("secretKey", "K", "mainCity", Obj("level", 3), "authSecret", "A")));
        }

        [Fact]
        public void Types2And12ReadLodgeRecords()
        {
            object[] records = { Obj("officerXmlId", 101, "lodgeRecordId", 7, "hp", 500, "defence", 20, "attack", 30) };
            object content = Obj("inn", Obj("lastRefreshTime", "T", "lodgeRecords", records));
            Assert.Equal("101,7,500,20,30///", Decode(2, content));
            // Type 12 gives the same record text as type 2, prefixed by lastRefreshTime and "$".
            Assert.Equal("T$101,7,500,20,30///", Decode(12, content));
        }

        [Fact]
        public void Type3ReadsItems()
        {
            Assert.Equal("11,2///12,5///", Decode(3, Obj("itemList", new object[] { Obj("itemXmlId", 11, "num", 2), Obj("itemXmlId", 12, "num", 5) })));
        }

        [Fact]
        public void Type4ReadsFriendIds()
        {
            Assert.Equal("8///9///", Decode(4, Obj("netFriends", new object[] { Obj("userId", 8), Obj("userId", 9) })));
        }

        [Fact]
        public void Type5ReadsLordLevelAndOfficer()
        {
            Assert.Equal("1///3///4", Decode(5, Obj("mainCity", Obj("lordId", 1, "level", 3, "officerId", 4))));
        }

        [Fact]
        public void Types7And8ReadBuildings()
        {
            object content = Obj("building", new object[] { Obj("itemId", 1, "itemXmlId", 100) });
            Assert.Equal("1,100///", Decode(7, content));
            Assert.Equal("1,100///", Decode(8, content));
        }

        [Fact]
        public void Type9PutsXmlIdBeforeEquipId()
        {
            // The object is built with equipId first, but the expected text puts xmlId first, so
            // output order follows the bin type and not the order of the fields.
            Assert.Equal("5,6///", Decode(9, Obj("equipList", new object[] { Obj("equipId", 6, "xmlId", 5) })));
        }

        [Fact]
        public void Type10ReadsRankAndFame()
        {
            Assert.Equal("2///300", Decode(10, Obj("user", Obj("userProperty", Obj("rank", 2, "fame", 300)))));
        }

        [Fact]
        public void Type11PutsOutputBeforeItemIdAndSkipsBuildingsWithoutOutput()
        {
            object[] buildings = { Obj("itemId", 1), Obj("itemId", 2, "output", Obj("outputXmlId", 77)) };
            // The first building has no output key and yields nothing, so only "77,2" is expected.
            Assert.Equal("77,2///", Decode(11, Obj("building", buildings)));
        }

        [Fact]
        public void FileToStreamReturnsTheWholeFileAndClosesIt()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
            MemoryStream copy = new MemoryStream();
            new AmfFileDecoder().FileToStream(path).CopyTo(copy);
            Assert.Equal(new byte[] { 1, 2, 3 }, copy.ToArray());
            // Opening with FileShare.None succeeds only if no other handle is still open on the
            // file, so this checks that reading to the end left it closed.
            new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None).Dispose();
            File.Delete(path);
        }

        [Fact]
        public void NothingReadGivesEmptyText()
        {
            Assert.Equal("", Decode(6, Obj("itemList", new object[0])));
            // Message() with no arguments writes a body count of zero, so there is no content at
            // all.
            Assert.Equal("", Decode(3, Message()));
        }

        [Fact]
        public void MissingSecretKeyAndEmptyRecordsStillGiveText()
        {
            Assert.Equal("///3///A", Decode(1, Obj("mainCity", Obj("level", 3), "authSecret", "A")));
            // lastRefreshTime is a number here, and an empty lodgeRecords list still gives the "$"
            // separator.
            Assert.Equal("5$", Decode(12, Obj("inn", Obj("lastRefreshTime", 5, "lodgeRecords", new object[0]))));
        }

        [Fact]
        public void FailuresReachTheCaller()
        {
            // A random name in the temp folder names no file, so FileNotFoundException is expected
            // to come through unwrapped.
            Assert.Throws<FileNotFoundException>(() => new AmfFileDecoder().AMFDecode(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()), 3));
            // The second list entry is a string rather than an object, so the cast fails on it.
            Assert.Throws<InvalidCastException>(() => Decode(3, Obj("itemList", new object[] { Obj("itemXmlId", 11, "num", 2), "x" })));
        }

        private static string Decode(int binType, object content)
        {
            return Decode(binType, Message(content));
        }

        /// <summary>
        /// The temp file is deleted in the finally block, even when AMFDecode throws.
        /// </summary>
        private static string Decode(int binType, byte[] message)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, message);
            try
            {
                return new AmfFileDecoder().AMFDecode(path, binType);
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Arguments alternate key and value, so keys must be strings; the bytes Value writes
        /// follow the dictionary's enumeration order.
        /// </summary>
        private static Dictionary<string, object> Obj(params object[] pairs)
        {
            Dictionary<string, object> obj = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                obj[(string)pairs[i]] = pairs[i + 1];
            }
            return obj;
        }

        // An AMF0 message with no headers and one body per value given.
        private static byte[] Message(params object[] bodies)
        {
            // The header is a two-byte version of 0, a two-byte header count of 0 and a two-byte
            // body count that has only its low byte set, so at most 255 bodies.
            List<byte> bytes = new List<byte> { 0, 0, 0, 0, 0, (byte)bodies.Length };
            foreach (object body in bodies)
            {
                // The target and response are empty strings.
                Utf(bytes, "");
                Utf(bytes, "");
                // The length 0xFFFFFFFF marks the body length as unknown; the reader reads it and
                // ignores it.
                bytes.AddRange(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF });
                Value(bytes, body);
            }
            return bytes.ToArray();
        }

        private static void Value(List<byte> bytes, object value)
        {
            byte[] number = new byte[8];
            switch (value)
            {
                case string text:
                    bytes.Add(0x02);
                    Utf(bytes, text);
                    break;
                case int n:
                    // An int becomes an AMF0 number: marker 0x00 followed by an 8-byte big-endian
                    // double, for example 3 as 3.0.
                    BinaryPrimitives.WriteDoubleBigEndian(number, n);
                    bytes.Add(0x00);
                    bytes.AddRange(number);
                    break;
                case object[] array:
                    // The marker 0x0A is followed by a four-byte count in which only the lowest
                    // byte is set, so arrays can hold up to 255 items.
                    bytes.AddRange(new byte[] { 0x0A, 0, 0, 0, (byte)array.Length });
                    foreach (object item in array)
                    {
                        Value(bytes, item);
                    }
                    break;
                case Dictionary<string, object> obj:
                    bytes.Add(0x03);
                    foreach (KeyValuePair<string, object> pair in obj)
                    {
                        Utf(bytes, pair.Key);
                        Value(bytes, pair.Value);
                    }
                    // A zero-length key (0, 0) followed by 0x09 ends an AMF0 object.
                    bytes.AddRange(new byte[] { 0, 0, 0x09 });
                    break;
            }
        }

        private static void Utf(List<byte> bytes, string text)
        {
            byte[] utf = Encoding.UTF8.GetBytes(text);
            // The two-byte length has its high byte at zero, so strings can be at most 255 UTF-8
            // bytes.
            bytes.AddRange(new byte[] { 0, (byte)utf.Length });
            bytes.AddRange(utf);
        }
    }
}
