// Stand-in for FluorineFx, which no package registry here serves: only what AmfFileDecoder calls.
// Reads one AMF message, big-endian throughout, with AMF0 values and AMF3 values behind 0x11.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FluorineFx.IO
{
    public class AMFDeserializer
    {
        private readonly Stream _stream;
        // Reference tables, begun anew for each header and body.
        private List<object> _objects;
        private List<object> _amf3Objects;
        private List<string> _strings;
        private List<(string[] Members, bool Dynamic)> _traits;

        public AMFDeserializer(Stream stream)
        {
            _stream = stream;
        }

        public AMFMessage ReadAMFMessage()
        {
            AMFMessage message = new AMFMessage();
            ReadU16(); // version
            for (int i = ReadU16(); i > 0; i--)
            {
                // Headers are read only to move past them; FluorineFx keeps each one as an
                // AMFHeader on the message, but this stub drops the name, flag and value.
                ReadUtf(ReadU16()); // name
                ReadByte(); // must understand
                ReadEntry();
            }
            for (int i = ReadU16(); i > 0; i--)
            {
                // Target and response are dropped here, whereas FluorineFx stores both on the
                // AMFBody it builds.
                ReadUtf(ReadU16()); // target
                ReadUtf(ReadU16()); // response
                message.Bodies.Add(new AMFBody { Content = ReadEntry() });
            }
            return message;
        }

        private object ReadEntry()
        {
            _objects = new List<object>();
            _amf3Objects = new List<object>();
            _strings = new List<string>();
            _traits = new List<(string[], bool)>();
            ReadU32(); // length, 0xFFFFFFFF when unknown: the value tells its own end
            return ReadAmf0();
        }

        private object ReadAmf0()
        {
            int marker = ReadByte();
            switch (marker)
            {
                case 0x00: return ReadDouble();
                case 0x01: return ReadByte() != 0;
                case 0x02: return ReadUtf(ReadU16());
                case 0x05:
                case 0x06: return null;
                case 0x07: return _objects[ReadU16()];
                case 0x0B: return ReadDate(true);
                case 0x0C: return ReadUtf((int)ReadU32());
                case 0x11: return ReadAmf3();
                case 0x0A:
                    object[] array = Remember(_objects, new object[ReadU32()]);
                    for (int i = 0; i < array.Length; i++)
                    {
                        array[i] = ReadAmf0();
                    }
                    return array;
                case 0x03:
                case 0x08:
                case 0x10:
                    if (marker == 0x08)
                    {
                        ReadU32(); // count
                    }
                    else if (marker == 0x10)
                    {
                        ReadUtf(ReadU16()); // class name
                    }
                    ASObject obj = Remember(_objects, new ASObject());
                    for (string key = ReadUtf(ReadU16()); key != ""; key = ReadUtf(ReadU16()))
                    {
                        obj[key] = ReadAmf0();
                    }
                    if (ReadByte() != 0x09)
                    {
                        throw new InvalidDataException("AMF0 object end marker missing");
                    }
                    return obj;
                default: throw new NotSupportedException("AMF0 marker " + marker);
            }
        }

        private object ReadAmf3()
        {
            int marker = ReadByte();
            switch (marker)
            {
                case 0x00:
                case 0x01: return null;
                case 0x02: return false;
                case 0x03: return true;
                case 0x04: return ReadU29() << 3 >> 3;
                case 0x05: return ReadDouble();
                case 0x06: return ReadAmf3String();
            }
            if (marker < 0x08 || marker > 0x0A)
            {
                throw new NotSupportedException("AMF3 marker " + marker);
            }
            int header = ReadU29();
            if ((header & 1) == 0)
            {
                return _amf3Objects[header >> 1];
            }
            if (marker == 0x08)
            {
                return Remember(_amf3Objects, ReadDate(false));
            }
            if (marker == 0x09)
            {
                string key = ReadAmf3String();
                if (key == "")
                {
                    object[] dense = Remember(_amf3Objects, new object[header >> 1]);
                    for (int i = 0; i < dense.Length; i++)
                    {
                        dense[i] = ReadAmf3();
                    }
                    return dense;
                }
                ASObject mixed = Remember(_amf3Objects, new ASObject());
                for (; key != ""; key = ReadAmf3String())
                {
                    mixed[key] = ReadAmf3();
                }
                for (int i = 0; i < header >> 1; i++)
                {
                    mixed[i.ToString()] = ReadAmf3();
                }
                return mixed;
            }
            if ((header & 7) == 7)
            {
                // Externalizable objects throw in this stub, while FluorineFx passes them to a
                // class that implements its IExternalizable interface.
                throw new NotSupportedException("AMF3 externalizable object");
            }
            (string[] Members, bool Dynamic) traits;
            if ((header & 2) == 0)
            {
                traits = _traits[header >> 2];
            }
            else
            {
                ReadAmf3String(); // class name
                traits = (new string[header >> 4], (header & 8) != 0);
                for (int i = 0; i < traits.Members.Length; i++)
                {
                    traits.Members[i] = ReadAmf3String();
                }
                _traits.Add(traits);
            }
            ASObject obj = Remember(_amf3Objects, new ASObject());
            foreach (string member in traits.Members)
            {
                obj[member] = ReadAmf3();
            }
            for (string key = traits.Dynamic ? ReadAmf3String() : ""; key != ""; key = ReadAmf3String())
            {
                obj[key] = ReadAmf3();
            }
            return obj;
        }

        private string ReadAmf3String()
        {
            int header = ReadU29();
            if ((header & 1) == 0)
            {
                return _strings[header >> 1];
            }
            string value = ReadUtf(header >> 1);
            if (value != "")
            {
                _strings.Add(value);
            }
            return value;
        }

        // AMF0 dates carry a time zone after the milliseconds; it is read and dropped.
        private DateTime ReadDate(bool amf0)
        {
            DateTime date = DateTime.UnixEpoch.AddMilliseconds(ReadDouble());
            if (amf0)
            {
                ReadU16();
            }
            return date;
        }

        private int ReadU29()
        {
            int value = 0;
            for (int i = 0; i < 3; i++)
            {
                int b = ReadByte();
                value = (value << 7) | (b & 0x7F);
                if (b < 0x80)
                {
                    return value;
                }
            }
            return (value << 8) | ReadByte();
        }

        private static T Remember<T>(List<object> table, T value)
        {
            table.Add(value);
            return value;
        }

        private byte[] Read(int count)
        {
            byte[] bytes = new byte[count];
            _stream.ReadExactly(bytes);
            return bytes;
        }

        private int ReadByte()
        {
            return Read(1)[0];
        }

        private int ReadU16()
        {
            return BinaryPrimitives.ReadUInt16BigEndian(Read(2));
        }

        private uint ReadU32()
        {
            return BinaryPrimitives.ReadUInt32BigEndian(Read(4));
        }

        private double ReadDouble()
        {
            return BinaryPrimitives.ReadDoubleBigEndian(Read(8));
        }

        private string ReadUtf(int length)
        {
            return Encoding.UTF8.GetString(Read(length));
        }
    }
}
