/*
 * Builds and parses DNS and multicast DNS packets as byte arrays. ParseDnsQuery reads an incoming
 * query into a DnsQuery, and ConstructNameResponse turns it into a reply made of ResourceRecord
 * sections. ParseDnsAnswer and ParseAnswers read incoming answers into DnsAnswer objects. The Add
 * methods place these in the shared static dnsCache, which DnsIpFromCache and DnsCacheContains
 * search by name. Multi-byte fields go through Blitter with its flag set to false, which writes
 * the high-order byte first. Names pass through EncodeDnsName and DecodeDnsName as length-prefixed
 * labels.
 */
using System;
using System.Collections;
using Microsoft.SPOT.Hardware;
using Math = System.Math;

namespace Networking
{
    public static class DNS
    {
        /// <summary>
        /// Appended to the host label to name the SRV and TXT records, and used itself as the owner
        /// name of the PTR record, so changing it changes every later reply.
        /// </summary>
        public static string ServiceSuffix = "_device-info._udp.local";
        /// <summary>
        /// Shared by every caller and holds DnsAnswer objects; replacement and lookup match entries
        /// by Name only.
        /// </summary>
        public static ArrayList dnsCache = new ArrayList();
        /// <summary>
        /// Threshold, not a hard limit. RemoveExpiredAnswers drops expired entries only while the
        /// cache holds at least this many, so when nothing has expired the list can grow past it.
        /// </summary>
        private const int cacheMax = 5;

        /// <summary>
        /// Values are the DNS type codes written to and read from the wire, high byte first.
        /// </summary>
        public enum RecordTypes : ushort
        {
            A = 0x01,
            AAAA = 0x1C,
            SRV = 0x21,
            TXT = 0x10,
            PTR = 0x0C,
            ANY = 0xFF
        }

        public class ResourceRecord
        {
            private string _name;
            private RecordTypes _type;
            private bool _cacheFlush;
            private UInt32 _ttl;
            private byte[] _data;

            public string Name
            {
                set { _name = value; }
                get { return _name; }
            }

            public RecordTypes Type
            {
                set { _type = value; }
                get { return _type; }
            }

            public bool CacheFlush
            {
                set { _cacheFlush = value; }
                get { return _cacheFlush; }
            }

            public uint TimeToLive
            {
                set { _ttl = value; }
                get { return _ttl; }
            }

            public byte[] Data
            {
                set { _data = value; }
                get { return _data; }
            }

            /// <summary>
            /// Serializes as name, type, class, TTL, data length and data, all numbers high byte
            /// first. Example: an A record named dev.local with TTL 900 and a 4-byte address gives
            /// 11 name bytes, then 00 01, 00 01, 00 00 03 84, 00 04 and the address, 25 bytes in
            /// all.
            /// </summary>
            public byte[] ToBytes()
            {
                var returnValue = new ListOfByte();

                returnValue.AddRange(EncodeDnsName(Name));
                returnValue.AddRange(Blitter.ToBytes((ushort)Type, false));      //The packet is already in Big Endian order
                // Only the top bit of the class differs: it is set for records marked CacheFlush,
                // and class 1 stays in the low bits either way.
                returnValue.AddRange(CacheFlush ? new byte[] { 0x80, 0x01 } : new byte[] { 0x00, 0x01 }); //Standard DNS NC Class (IN), with cache flush
                returnValue.AddRange(Blitter.ToBytes(TimeToLive, false));
                // Data must be set before serializing; its length is written as 16 bits.
                returnValue.AddRange(Blitter.ToBytes((ushort)Data.Length, false));
                returnValue.AddRange(Data);

                return returnValue.ToArray();
            }
        }

        /// <summary>
        /// Holds one question plus the transaction ID of the packet it came from, so a reply can
        /// echo that ID.
        /// </summary>
        public class DnsQuery
        {
            private string _name;
            private RecordTypes _type;
            private byte[] _origin;
            private ushort _originPort;
            private byte[] _transId;

            public DnsQuery(string hostname = null)
            {
                Name = hostname;
                Type = RecordTypes.A;
            }

            public string Name
            {
                set { _name = value; }
                get { return _name; }
            }

            public RecordTypes Type
            {
                set { _type = value; }
                get { return _type; }
            }

            public byte[] OriginIP
            {
                set { _origin = value; }
                get { return _origin; }
            }

            public ushort OriginPort
            {
                set { _originPort = value; }
                get { return _originPort; }
            }

            public byte[] TransactionID
            {
                set { _transId = value; }
                get { return _transId; }
            }

            /// <summary>
            /// With the header, emits a 12-byte DNS header with a fresh random ID, flags 01 00 and
            /// a question count of 1; this ID is not stored in TransactionID. Without the header it
            /// emits only the question section, which ConstructNameResponse uses to echo the
            /// question back.
            /// </summary>
            public byte[] ToBytes(bool includeHeader = true)
            {
                var returnValue = new ListOfByte(90);
                if (includeHeader)
                {
                    byte[] randomBytes = Extensions.GetRandomBytes(2);
                    returnValue.AddRange(randomBytes);
                    returnValue.AddRange(new Byte[] { 0x01, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
                }

                returnValue.AddRange(EncodeDnsName(Name));
                returnValue.AddRange(Blitter.ToBytes((ushort)Type, false)); //The packet is already in Big Endian order
                returnValue.AddRange(new Byte[] { 0x00, 0x01 });

                return returnValue.ToArray();
            }
        }

        /// <summary>
        /// Builds the reply for a parsed query. An A query gets its question echoed with a single A
        /// answer. Any other type gets a PTR answer for ServiceSuffix, followed by SRV, A and, when
        /// entries are given, TXT additional records. query.Name must not be null.
        /// </summary>
        public static Byte[] ConstructNameResponse(DnsQuery query, byte[] IP, UInt32 ttl = 900, String[] txtEntries = null)
        {
            ListOfByte payloadData = new ListOfByte();
            string queryName = query.Name;
            // The host name always ends in .local here, so dev becomes dev.local, and the SRV
            // target is built from this form. The A record keeps the name exactly as queried.
            string resourceName = queryName.EndsWith(".local") ? query.Name : query.Name + ".local";

            // A query without a stored ID is answered with ID 0.
            payloadData.AddRange(query.TransactionID ?? new Byte[2]);
            // Flags 80 00 mark a response. The counts preset 0 questions, 1 answer and 2
            // additional records, or 3 when TXT entries will be added, matching the non-A branch
            // below.
            payloadData.AddRange(new Byte[] { 0x80, 0x00, 0x00, 0x00, 0x00, 0x01, 0x00, 0x00, 0x00, txtEntries != null && txtEntries.Length > 0 ? (Byte)0x03 : (Byte)0x02 });

            ResourceRecord responseA = new ResourceRecord()
            {
                Name = queryName,
                Type = RecordTypes.A,
                TimeToLive = ttl,
                CacheFlush = false,
                Data = IP
            };

            //Build SRV record
            string reverseName = resourceName.Substring(0, resourceName.IndexOf(".local")) + "." + ServiceSuffix;
            // reverseName is the host label plus ServiceSuffix, so dev.local gives
            // dev._device-info._udp.local. It names the SRV and TXT records and is the PTR target.
            ResourceRecord responseSRV = new ResourceRecord()
            {
                Name = reverseName,
                Type = RecordTypes.SRV,
                TimeToLive = ttl,
                CacheFlush = true
            };
            // The four zero bytes are SRV priority and weight; the two port bytes and the target
            // host name follow.
            responseSRV.Data = Utility.CombineArrays(new Byte[] { 0, 0, 0, 0, 0, 0x50 }, EncodeDnsName(resourceName));    //Port = 80

            //Build reverse PTR record
            ResourceRecord responsePTR = new ResourceRecord()
            {
                Name = ServiceSuffix,
                Type = RecordTypes.PTR,
                TimeToLive = ttl,
                CacheFlush = false,
                Data = EncodeDnsName(reverseName)
            };

            // Stays null when there are no TXT entries, which the non-A branch checks before
            // appending.
            ResourceRecord responseTXT = null;

            if (txtEntries != null && txtEntries.Length > 0)
            {
                responseTXT = new ResourceRecord()
                {
                    Name = reverseName,
                    Type = RecordTypes.TXT,
                    TimeToLive = ttl,
                    CacheFlush = true
                };

                //Build TXT record data
                ListOfByte txtLoB = new ListOfByte();
                // Each entry becomes one length byte plus up to 255 UTF-8 bytes, and longer
                // entries are cut at 255. Example: a=1 becomes 03 61 3D 31.
                foreach (var txtEntry in txtEntries)
                {
                    var data = System.Text.Encoding.UTF8.GetBytes(txtEntry);
                    txtLoB.Add((Byte)Math.Min(data.Length, 255));
                    txtLoB.AddRange(Utility.ExtractRangeFromArray(data, 0, Math.Min(data.Length, 255)));
                }

                responseTXT.Data = txtLoB.ToArray();
            }

            // Indexes 5 and 11 are the low bytes of the question and additional counts in the
            // header written above.
            if (query.Type == RecordTypes.A)
            {
                payloadData[5] = 0x01;  //Adjust to only 1 Query
                payloadData[11] = 0x00; //Adjust to 0 Additional RRs
                payloadData.AddRange(query.ToBytes(false));
                payloadData.AddRange(responseA.ToBytes());
            }
            else
            {
                payloadData.AddRange(responsePTR.ToBytes());
                payloadData.AddRange(responseSRV.ToBytes());
                payloadData.AddRange(responseA.ToBytes());

                if (responseTXT != null)
                    payloadData.AddRange(responseTXT.ToBytes());
            }

            return payloadData.ToArray();
        }

        /// <summary>
        /// Checks whether the payload holds this name, encoded, followed by 00 01, the type code of
        /// an A question. The .local form is tried first, then the bare name. Returns the form that
        /// matched, or null when neither appears. name must not be null.
        /// </summary>
        public static string ParseNameFromDnsQuery(this Byte[] payload, string name = null)
        {
            if (name.ToLower().EndsWith(".local"))
                name = name.Substring(0, name.Length - 6);

            var checkQuestionClass = Utility.CombineArrays(EncodeDnsName(name + ".local"), new byte[] { 0x00, 0x01 });

            if (payload.Locate(checkQuestionClass) != -1)
                return name + ".local";

            checkQuestionClass = Utility.CombineArrays(EncodeDnsName(name), new byte[] { 0x00, 0x01 });

            if (payload.Locate(checkQuestionClass) != -1)
                return name;

            return null;
        }

        /// <summary>
        /// Returns the first A answer found in a response, or null. The header must show the
        /// response bit (0x80 of the first flags byte), exactly one question and at least one
        /// answer.
        /// </summary>
        public static DnsAnswer ParseDnsAnswer(Byte[] payload)
        {
            if (payload == null || payload.Length < 12)
                return null;

            Boolean isResponse = (payload[2] & 0x80) != 0;
            Boolean hasOneQuestion = (payload.ToUInt16(4, false) == 1);
            Boolean hasAnswers = (payload.ToUInt16(6, false) > 0);

            if (isResponse && hasOneQuestion && hasAnswers)
            {
                Byte[] endValue = { 0x00, 0x01, 0x00, 0x01 };
                String questionName = DecodeDnsName(payload, 12);

                if (questionName == null)
                    return null;

                // Starts the search inside the question. For a 9-character name, the encoded name
                // fills offsets 12 to 22 and type and class fill 23 to 26, so the search starts at
                // 25.
                int loc = 16 + questionName.Length;
                // Each hit of 00 01 00 01 is taken as type A, class IN. It counts only when the
                // data length at loc+8 is 4, and the loc+14 check keeps the TTL and the four
                // address bytes inside the payload. Otherwise the search resumes one byte further
                // on.
                while (true)
                {
                    if (loc >= payload.Length)
                    {
                        loc = -1;
                        break;
                    }

                    loc = payload.Locate(endValue, (ushort)loc);
                    if (loc == -1 || loc + 14 > payload.Length)
                    {
                        loc = -1;
                        break;
                    }

                    if (payload[loc + 8] == 0x00 && payload[loc + 9] == 0x04)
                        break;

                    loc++;
                }

                if (loc != -1)
                    return new DnsAnswer()
                    {
                        // Expiration is uptime plus the TTL in seconds, at TicksPerSecond each.
                        // The product is taken as a long, so a TTL of 3600 gives an hour without
                        // overflow. The name is stored as decoded, without lowercasing.
                        Name = questionName,
                        Type = (ushort)RecordTypes.A,
                        Expiration = PowerState.Uptime + new TimeSpan(TimeSpan.TicksPerSecond * payload.ToUInt32(loc + 4, false)),
                        Value = Utility.ExtractRangeFromArray(payload, loc + 10, 4)
                    };
            }

            return null;
        }

        /// <summary>
        /// Reads the first question of a packet whose question count is nonzero. Returns null when
        /// the packet is short or the name cannot be decoded.
        /// </summary>
        public static DnsQuery ParseDnsQuery(Byte[] payload)
        {
            if (payload == null || payload.Length < 12)
                return null;

            Boolean isQuery = (payload[4] + payload[5] > 0x00);

            if (!isQuery)
                return null;

            DnsQuery returnValue = new DnsQuery();

            returnValue.Name = DecodeDnsName(payload, 12);

            // The type field sits at 14 + name length, so the payload needs 16 + name length
            // bytes. For dev.local the type is at 23 and 24, and 25 bytes are required.
            if (returnValue.Name == null || 16 + returnValue.Name.Length > payload.Length)
                return null;

            // Copied so that ConstructNameResponse can echo it.
            returnValue.TransactionID = new byte[] { payload[0x00], payload[0x01] };

            ushort queryType = payload.ToUInt16(14 + returnValue.Name.Length, false);
            
            // Only TXT, A, PTR and SRV keep their type; every other code, AAAA included, becomes
            // ANY.
            switch (queryType)
            {
                case (ushort)Networking.DNS.RecordTypes.TXT:
                    returnValue.Type = Networking.DNS.RecordTypes.TXT;
                    break;

                case (ushort)Networking.DNS.RecordTypes.A:
                    returnValue.Type = Networking.DNS.RecordTypes.A;
                    break;

                case (ushort)Networking.DNS.RecordTypes.PTR:
                    returnValue.Type = Networking.DNS.RecordTypes.PTR;
                    break;

                case (ushort)Networking.DNS.RecordTypes.SRV:
                    returnValue.Type = Networking.DNS.RecordTypes.SRV;
                    break;

                default:
                    returnValue.Type = Networking.DNS.RecordTypes.ANY;
                    break;
            }

            return returnValue;
        }

        /// <summary>
        /// Walks from the end so that RemoveAt does not shift entries still to be visited. It stops
        /// as soon as the count falls below cacheMax, leaving any remaining expired entries in
        /// place.
        /// </summary>
        private static void RemoveExpiredAnswers()
        {
            for (int i = dnsCache.Count - 1; i >= 0; i--)
            {
                if (dnsCache.Count < cacheMax)
                    break;

                if (((DnsAnswer)dnsCache[i]).IsExpired())
                    dnsCache.RemoveAt(i);
            }
        }

        /// <summary>
        /// Lowercases only the lookup key and returns the first entry with an equal Name. Expiry is
        /// not checked here, so an entry is returned until pruning removes it.
        /// </summary>
        public static Byte[] DnsIpFromCache(String hostname)
        {
            hostname = hostname.ToLower(); //ToLower to compare
            foreach (DnsAnswer answer in dnsCache)
            {
                if (answer.Name == hostname)
                    return answer.Value;
            }

            return null;
        }

        /// <summary>
        /// Uses the same match rule as DnsIpFromCache and returns whether any entry matched.
        /// </summary>
        public static Boolean DnsCacheContains(String hostname)
        {
            hostname = hostname.ToLower(); //ToLower to compare
            foreach (DnsAnswer answer in dnsCache)
            {
                if (answer.Name == hostname)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Only type 1 (A) answers are cached. Because Equals compares Name, an answer for a name
        /// already cached replaces that entry instead of adding a second.
        /// </summary>
        public static void AddAnswerToCache(DnsAnswer answer)
        {
            if (answer.Type == (ushort)RecordTypes.A)
            {
                if (dnsCache.Contains(answer))
                    dnsCache[dnsCache.IndexOf(answer)] = answer;
                else
                    dnsCache.Add(answer);

                RemoveExpiredAnswers();
            }
        }

        /// <summary>
        /// startOfAnswers must point at the first answer record. Only the first A answer is cached,
        /// since the loop stops after it.
        /// </summary>
        public static void AddAnswersToCache(Byte[] payload, int startOfAnswers, uint answerCount)
        {
            var dnsAnswers = ParseAnswers(payload, startOfAnswers, answerCount);

            foreach (DnsAnswer answer in dnsAnswers)
            {
                if (answer.Type == (ushort)RecordTypes.A)
                {
                    AddAnswerToCache(answer);

                    //We are throwing away additional RRs but DNS is RUDP, 
                    //rendering the whole thing pretty useless for PTR sync
                    break;
                }
            }
        }

        /// <summary>
        /// Reads fixed offsets that hold only when each record's name takes exactly two bytes, as a
        /// compression pointer does: type at +2, TTL at +6, data length at +10, data at +12.
        /// Example: a record at 40 with 4 data bytes puts the next one at 56. Each answer is named
        /// after the question at offset 12, as ParseDnsAnswer names it, so lookups by the name asked
        /// find it. Any read outside the payload makes the method return an empty array.
        /// </summary>
        private static DnsAnswer[] ParseAnswers(Byte[] payload, int start, uint count)
        {
            DnsAnswer[] returnValue = new DnsAnswer[count];

            UInt16 dataLen = 0;
            int nextSectionPos = start;
            try
            {
                for (UInt16 i = 0; i < count; i++)
                {
                    dataLen = Blitter.ToUInt16(Utility.ExtractRangeFromArray(payload, nextSectionPos + 10, 2), 0, false);
                    returnValue[i] = new DnsAnswer()
                    {
                        Name = DecodeDnsName(payload, 12),
                        Type = Blitter.ToUInt16(Utility.ExtractRangeFromArray(payload, nextSectionPos + 2, 2), 0, false),
                        Expiration = PowerState.Uptime + new TimeSpan(TimeSpan.TicksPerSecond * Blitter.ToUInt32(Utility.ExtractRangeFromArray(payload, nextSectionPos + 6, 4), 0, false)),
                        Value = Utility.ExtractRangeFromArray(payload, nextSectionPos + 12, dataLen)
                    };

                    nextSectionPos += dataLen + 12;
                }
            }
            catch
            {   // Return an empty result in case the array is bad
                return new DnsAnswer[0];
            }

            return returnValue;
        }

        /// <summary>
        /// Lowercases the name, then writes each dot-separated label as a length byte followed by
        /// one byte per character, the first byte of its UTF-8 form. The array is name length + 2:
        /// the dots become length bytes, one more length byte leads, and the final element stays
        /// zero as the terminator. Example: dev.local gives 03 d e v 05 l o c a l 00, 11 bytes.
        /// </summary>
        internal static byte[] EncodeDnsName(string name)
        {
            name = name.ToLower();
            var nameArray = name.Split('.');
            var rval = new byte[name.Length + 2];       //String + length octet at end + the length byte for the first section

            int loc = 0;
            foreach (string section in nameArray)
            { // For each section, insert the section's char len before the section
                rval[loc++] = (System.Byte)section.Length;
                foreach (char c in section)
                    rval[loc++] = System.Text.Encoding.UTF8.GetBytes(c.ToString())[0]; 
            }

            return rval;
        }

        /// <summary>
        /// Follows length-prefixed labels from start until a zero byte and joins them with dots.
        /// The next label's offset is start + decoded length + 1, since every dot stands in for one
        /// length byte. Example: for 03 dev 05 local 00 at offset 12, the second length is read at
        /// 16, and the zero at 22 ends the loop. Returns null when a label runs past the buffer or
        /// no zero byte is reached.
        /// </summary>
        internal static String DecodeDnsName(byte[] buffer, int start)
        {
            int loc = start;
            var returnValue = new byte[0];

            while (loc < buffer.Length && buffer[loc] != 0x00)
            {
                if (loc + 1 + buffer[loc] > buffer.Length)
                    return null;

                if (loc != start)
                        returnValue = Utility.CombineArrays(returnValue, new byte[] { 0x2E } );

                returnValue = Utility.CombineArrays(returnValue, Utility.ExtractRangeFromArray(buffer, loc + 1, buffer[loc]) );

                loc = start + returnValue.Length + 1;
            }

            if (loc >= buffer.Length)
                return null;

            return returnValue.DecodeToString(0);
        }
    }

    /// <summary>
    /// A resolved name with its record type, the uptime at which it lapses, and the record data,
    /// which for A is the address.
    /// </summary>
    public class DnsAnswer
    {
        private string _name;
        private ushort _type;
        private TimeSpan _expiration;
        private byte[] _value;

        public string Name
        {
            set { _name = value; }
            get { return _name; }
        }

        public ushort Type
        {
            set { _type = value; }
            get { return _type; }
        }

        public TimeSpan Expiration
        {
            set { _expiration = value; }
            get { return _expiration; }
        }

        public byte[] Value
        {
            set { _value = value; }
            get { return _value; }
        }

        /// <summary>
        /// Equality by Name alone is what lets ArrayList.Contains and IndexOf find the cache entry
        /// to replace.
        /// </summary>
        public override bool Equals(object answer)
        {
            return Name == (answer as DnsAnswer).Name;
        }

        /// <summary>
        /// Compares against PowerState.Uptime, the same time-since-boot clock the parsers add the
        /// TTL to.
        /// </summary>
        internal bool IsExpired()
        {
            return PowerState.Uptime > Expiration;
        }
    }
}
