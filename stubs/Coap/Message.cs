// Stands in for the CoAP library's message layer: the RFC 7252 message format (header, token, options, payload),
// public so that the radio stand-in can parse and build the same datagrams.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CoAP
{
    public enum MessageType
    {
        CON = 0,
        NON = 1,
        ACK = 2,
        RST = 3
    }

    public class CoapOption
    {
        public CoapOption(OptionType number, byte[] value)
        {
            Number = number;
            Value = value ?? new byte[0];
        }

        public OptionType Number { get; }
        public byte[] Value { get; }

        public string StringValue => Encoding.UTF8.GetString(Value);

        public uint UIntValue
        {
            get
            {
                uint value = 0;
                foreach (var b in Value)
                {
                    value = (value << 8) | b;
                }
                return value;
            }
        }

        public static CoapOption FromString(OptionType number, string value) => new CoapOption(number, Encoding.UTF8.GetBytes(value));

        public static CoapOption FromUInt(OptionType number, uint value)
        {
            var bytes = new List<byte>();
            for (; value != 0; value >>= 8)
            {
                bytes.Insert(0, (byte)value);
            }
            return new CoapOption(number, bytes.ToArray());
        }
    }

    /// <summary>
    /// One CoAP message. Code is class * 32 + detail (0 = empty, 1..31 requests, 64.. responses).
    /// </summary>
    public class CoapMessage
    {
        private const byte _payloadMarker = 0xFF;

        public MessageType Type { get; set; }
        public int Code { get; set; }
        public int MessageId { get; set; }
        public byte[] Token { get; set; } = new byte[0];
        public List<CoapOption> Options { get; } = new List<CoapOption>();
        public byte[] Payload { get; set; }

        public bool IsRequest => Code >= 1 && Code < 32;
        public bool IsResponse => Code >= 64;
        public bool IsEmpty => Code == 0;

        public IEnumerable<CoapOption> GetOptions(OptionType number) => Options.Where(o => o.Number == number);

        private void RemoveOptions(OptionType number) => Options.RemoveAll(o => o.Number == number);

        /// <summary>Uri-Path segments joined with '/', without a leading '/'.</summary>
        public string UriPath => string.Join("/", GetOptions(OptionType.UriPath).Select(o => o.StringValue));

        /// <summary>Uri-Query arguments joined with '&'.</summary>
        public string UriQuery => string.Join("&", GetOptions(OptionType.UriQuery).Select(o => o.StringValue));

        /// <summary>Location-Path segments joined with '/'; set splits on '/' and replaces them.</summary>
        public string LocationPath
        {
            get => string.Join("/", GetOptions(OptionType.LocationPath).Select(o => o.StringValue));
            set
            {
                RemoveOptions(OptionType.LocationPath);
                foreach (var segment in (value ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Options.Add(CoapOption.FromString(OptionType.LocationPath, segment));
                }
            }
        }

        /// <summary>The Observe option's value, null when absent; set null removes it.</summary>
        public uint? Observe
        {
            get => GetOptions(OptionType.Observe).Select(o => (uint?)o.UIntValue).FirstOrDefault();
            set
            {
                RemoveOptions(OptionType.Observe);
                if (value.HasValue)
                {
                    Options.Add(CoapOption.FromUInt(OptionType.Observe, value.Value & 0xFFFFFF));
                }
            }
        }

        /// <summary>An ACK (piggybacked response when code is non-zero) for a confirmable message.</summary>
        public static CoapMessage CreateAck(CoapMessage message, int code = 0) => new CoapMessage
        {
            Type = MessageType.ACK,
            Code = code,
            MessageId = message.MessageId,
            Token = code == 0 ? new byte[0] : message.Token
        };

        public static CoapMessage CreateRst(CoapMessage message) => new CoapMessage
        {
            Type = MessageType.RST,
            MessageId = message.MessageId
        };

        public byte[] Encode()
        {
            var token = Token ?? new byte[0];
            if (token.Length > 8)
            {
                throw new FormatException("Token longer than 8 bytes");
            }
            var bytes = new List<byte>
            {
                (byte)(0x40 | ((int)Type << 4) | token.Length),
                (byte)Code,
                (byte)(MessageId >> 8),
                (byte)MessageId
            };
            bytes.AddRange(token);

            var previous = 0;
            // OrderBy is stable, so repeated options keep their order.
            foreach (var option in Options.OrderBy(o => (int)o.Number))
            {
                var delta = (int)option.Number - previous;
                previous = (int)option.Number;
                var headerIndex = bytes.Count;
                bytes.Add(0);
                var deltaNibble = AppendExtended(bytes, delta);
                var lengthNibble = AppendExtended(bytes, option.Value.Length);
                bytes[headerIndex] = (byte)((deltaNibble << 4) | lengthNibble);
                bytes.AddRange(option.Value);
            }

            if (Payload != null && Payload.Length > 0)
            {
                bytes.Add(_payloadMarker);
                bytes.AddRange(Payload);
            }
            return bytes.ToArray();
        }

        private static int AppendExtended(List<byte> bytes, int value)
        {
            if (value < 13)
            {
                return value;
            }
            if (value < 269)
            {
                bytes.Add((byte)(value - 13));
                return 13;
            }
            value -= 269;
            bytes.Add((byte)(value >> 8));
            bytes.Add((byte)value);
            return 14;
        }

        public static CoapMessage Decode(byte[] data) => Decode(data, data.Length);

        /// <summary>Throws FormatException for a datagram that is not a valid CoAP message.</summary>
        public static CoapMessage Decode(byte[] data, int length)
        {
            if (length < 4 || (data[0] >> 6) != 1)
            {
                throw new FormatException("Not a CoAP version 1 message");
            }
            var tokenLength = data[0] & 0x0F;
            if (tokenLength > 8 || 4 + tokenLength > length)
            {
                throw new FormatException("Bad token length");
            }
            var message = new CoapMessage
            {
                Type = (MessageType)((data[0] >> 4) & 0x03),
                Code = data[1],
                MessageId = (data[2] << 8) | data[3],
                Token = data.Skip(4).Take(tokenLength).ToArray()
            };

            var index = 4 + tokenLength;
            var number = 0;
            while (index < length)
            {
                var header = data[index++];
                if (header == _payloadMarker)
                {
                    if (index == length)
                    {
                        throw new FormatException("Payload marker without payload");
                    }
                    message.Payload = data.Skip(index).Take(length - index).ToArray();
                    break;
                }
                number += ReadExtended(data, length, ref index, header >> 4);
                var optionLength = ReadExtended(data, length, ref index, header & 0x0F);
                if (index + optionLength > length)
                {
                    throw new FormatException("Option runs past the end");
                }
                message.Options.Add(new CoapOption((OptionType)number, data.Skip(index).Take(optionLength).ToArray()));
                index += optionLength;
            }
            return message;
        }

        private static int ReadExtended(byte[] data, int length, ref int index, int nibble)
        {
            switch (nibble)
            {
                case 13:
                    if (index + 1 > length)
                    {
                        throw new FormatException("Truncated option");
                    }
                    return data[index++] + 13;
                case 14:
                    if (index + 2 > length)
                    {
                        throw new FormatException("Truncated option");
                    }
                    var value = (data[index] << 8) + data[index + 1] + 269;
                    index += 2;
                    return value;
                case 15:
                    throw new FormatException("Reserved option nibble");
                default:
                    return nibble;
            }
        }
    }
}
