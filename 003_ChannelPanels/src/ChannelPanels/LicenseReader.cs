/*
 * Checks a license key and reads fields from it, against a LicenseDefinition that gives the key
 * layout, field layouts, bit sizes and public key. A key is stripped of its prefix, suffix and
 * group separators, then decoded into a data buffer that holds the data bits followed by the
 * signature bits. Header values come from WriteField into a separate header buffer. Verify signs
 * over the data bits followed by the header bits. The calls must go in order: Initialize,
 * DecodeKey, any WriteField calls, Verify, then reads.
 */
using System;

namespace ChannelPanels
{
    class LicenseReader
    {
        private BitBuffer dataBuffer;
        private BitBuffer headerBuffer;

        private LicenseDefinition definition;

        /// <summary>
        /// Leaves the definition null, so Initialize must be called before any other method.
        /// </summary>
        public LicenseReader()
        {

        }

        public LicenseReader(LicenseDefinition licenseDefinition)
            : this(licenseDefinition, null)
        {

        }

        /// <summary>
        /// With a null key only Initialize runs, and DecodeKey must be called before Verify or any
        /// data read.
        /// </summary>
        public LicenseReader(LicenseDefinition licenseDefinition, string licenseKey)
        {
            Initialize(licenseDefinition);

            if (licenseKey != null)
            {
                DecodeKey(licenseKey);
            }
        }

        ~LicenseReader()
        {

        }

        public void Initialize(LicenseDefinition licenseDefinition)
        {
            if (licenseDefinition == null)
            {
                throw new Exception();
            }

            definition = licenseDefinition;

            headerBuffer = new BitBuffer();
            // The header buffer holds HeaderBits bits and receives every WriteField value.
            headerBuffer.Create(definition.HeaderBits, false);
        }

        public void DecodeKey(string licenseKey)
        {
            string body;

            body = licenseKey;

            if (string.IsNullOrEmpty(licenseKey))
            {
                throw new Exception("invalid license key");
            }

            // The key must be at least as long as prefix, suffix, all groups and the separators
            // between them; for example 4 groups of 5 with a one-character separator need 20 + 3 =
            // 23 characters beyond prefix and suffix.
            if (licenseKey.Length < definition.Prefix.Length + definition.Suffix.Length + definition.GroupLength * definition.GroupCount + definition.GroupSeparator.Length * (definition.GroupCount - 1))
            {
                throw new Exception("invalid license key (too short)");
            }

            if (definition.Prefix != null && definition.Prefix.Length > 0)
            {
                // Removes the prefix plus two more characters from the start.
                body = body.Remove(0, definition.Prefix.Length + 2);
            }

            if (definition.Suffix != null && definition.Suffix.Length > 0)
            {
                // Removes the suffix and the two characters just before it from the end.
                body = body.Remove(body.Length - definition.Suffix.Length - 2, definition.Suffix.Length + 2);
            }

            // Each removal shifts later text left, so the next separator always sits GroupLength
            // past the previous one; "AAAAA-BBBBB-CCCCC" loses index 5, then index 10, becoming
            // "AAAAABBBBBCCCCC".
            for (int group = 0, offset = 0; group < definition.GroupCount - 1; group++)
            {
                offset += definition.GroupLength;
                body = body.Remove(offset, definition.GroupSeparator.Length);
            }

            dataBuffer = new BitBuffer();

            switch (definition.Encoding)
            {
                case ResponseStatus.Success:
                    byte[] decoded = TextEncoding.Decode(body, 0, body.Length);

                    // reverse the bit order of the last byte
                    decoded[decoded.Length - 1] = (byte)((decoded[decoded.Length - 1] * 0x802ul & 0x22110ul | decoded[decoded.Length - 1] * 0x8020ul & 0x88440ul) * 0x10101ul >> 16);
                    // The integer value of Encoding times the character count gives the bit length
                    // attached.
                    dataBuffer.Attach(decoded, (int)definition.Encoding * definition.GroupLength * definition.GroupCount);
                    break;

                case ResponseStatus.Failure:
                    // Base64 needs a length that is a multiple of four; a 22-character body gets
                    // two '=' to reach 24.
                    if ((body.Length & 0x3) != 0)
                    {
                        body = body.PadRight(body.Length + 4 - (body.Length & 0x3), '=');
                    }

                    byte[] raw = Convert.FromBase64String(body);

                    dataBuffer.Attach(raw, (int)definition.Encoding * definition.GroupLength * definition.GroupCount);
                    break;

                default:
                    throw new Exception();
            }
        }

        public void WriteField(string fieldName, byte[] value)
        {
            definition.HeaderFields.Attach(headerBuffer);
            definition.HeaderFields.Set(fieldName, value);
            definition.HeaderFields.Detach();
        }

        public void WriteField(string fieldName, int value)
        {
            definition.HeaderFields.Attach(headerBuffer);
            definition.HeaderFields.Set(fieldName, value);
            definition.HeaderFields.Detach();
        }

        public void WriteField(string fieldName, string value)
        {
            definition.HeaderFields.Attach(headerBuffer);
            definition.HeaderFields.Set(fieldName, value);
            definition.HeaderFields.Detach();
        }

        public void WriteField(string fieldName, System.DateTime value)
        {
            definition.HeaderFields.Attach(headerBuffer);
            definition.HeaderFields.Set(fieldName, value);
            definition.HeaderFields.Detach();
        }

        public bool Verify()
        {
            RsaVerifier verifier;
            BitBuffer signedData;
            BitBuffer signature;

            signedData = new BitBuffer();
            // The total bit count is rounded up to whole bytes; 100 data bits plus 30 header bits
            // give (137 >> 3) << 3 = 136.
            signedData.Create(definition.DataBits + definition.HeaderBits + 7 >> 3 << 3, false);
            signedData.Reset();

            if (definition.DataBits > 0)
            {
                signedData.Append(dataBuffer.Data, definition.DataBits);
            }

            if (definition.HeaderBits > 0)
            {
                signedData.Append(headerBuffer.Data, definition.HeaderBits);
            }

            signedData.Rewind();

            // Rounds the signature up to whole bytes; 250 bits need 32 bytes.
            byte[] signatureBytes = new byte[definition.SignatureBits + 7 >> 3];

            // The signature is stored right after the data bits in the decoded key, so the data
            // bits are skipped first.
            dataBuffer.Skip(definition.DataBits);
            dataBuffer.Read(signatureBytes, definition.SignatureBits);
            signature = new BitBuffer();
            signature.Attach(signatureBytes, definition.SignatureBits);
            signature.Skip(definition.SignatureBits);
            signature.Rewind();

            verifier = new RsaVerifier();

            // If the signature is shorter than twice the hash, the input length becomes the
            // difference; 160 signature bits and 96 hash bits give 64. Otherwise it is zero.
            if (definition.SignatureBits < definition.HashBits << 1)
            {
                verifier.SetInputLength((uint)(definition.SignatureBits - definition.HashBits));
            }
            else
            {
                verifier.SetInputLength(0);
            }

            verifier.SetKey(definition.PublicKey);

            return verifier.Verify(signedData.Data, 0, signedData.Data.Length, signature.Data, 0, signature.Data.Length, definition.SignatureBits);
        }

        public byte[] ReadBytes(string fieldName)
        {
            // DataFields is owned by the shared definition, so it is attached to this reader's
            // data buffer only for the call and detached after it.
            definition.DataFields.Attach(dataBuffer);

            byte[] value = definition.DataFields.GetBytes(fieldName);

            definition.DataFields.Detach();

            return value;
        }

        public int ReadInt(string fieldName)
        {
            definition.DataFields.Attach(dataBuffer);

            int value = definition.DataFields.GetInt(fieldName);

            definition.DataFields.Detach();

            return value;
        }

        public System.DateTime ReadDate(string fieldName)
        {
            definition.DataFields.Attach(dataBuffer);

            DateTime value = definition.DataFields.GetDate(fieldName);

            definition.DataFields.Detach();

            return value;
        }

        public byte[] ReadHeaderBytes(string fieldName)
        {
            definition.HeaderFields.Attach(headerBuffer);

            byte[] value = definition.HeaderFields.GetBytes(fieldName);

            definition.HeaderFields.Detach();

            return value;
        }
    }
}
