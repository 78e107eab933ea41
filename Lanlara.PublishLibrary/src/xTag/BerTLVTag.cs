/*
 * Builds one BER-TLV element as bytes: tag field, then length field, then the value. The tag takes
 * one to three bytes according to its highest non-zero byte, and the length uses short or long
 * definite form.
 */
using System;

namespace xTag
{
    public class BerTLVTag
    {
        protected int tag;
        protected byte[] value;
        protected bool isConstructed;
        protected bool generateEmptyTags;

        /// <summary>
        /// This overload leaves generateEmptyTags unchanged, which is false on a new instance.
        /// </summary>
        public virtual void Init(int tagId, byte[] val, bool constructed) {
            tag = tagId;
            value = val;
            isConstructed = constructed;
        }

        public virtual void Init(int tagId, byte[] val, bool constructed, bool isGenerateEmptyTags) {
            tag = tagId;
            value = val;
            isConstructed = constructed;
            generateEmptyTags = isGenerateEmptyTags;
        }

        public virtual byte[] Generate()
        {
            byte[] result = null;

            // With no value and generateEmptyTags false, this returns null rather than an empty
            // array. With the flag set, an empty tag is emitted with length 0, e.g. tag 0x5A gives
            // 5A 00.
            if (generateEmptyTags || (value != null && value.Length > 0)) {
                byte[] tagField = EncodeTagField();
                byte[] lengthField = EncodeLengthField();

                result = new byte[tagField.Length + lengthField.Length + (value != null ? value.Length : 0)];
                Array.Copy(tagField, 0, result, 0, tagField.Length);
                Array.Copy(lengthField, 0, result, tagField.Length, lengthField.Length);
                if (value != null) {
                    Array.Copy(value, 0, result, tagField.Length + lengthField.Length, value.Length);
                }
            }
            return result;
        }

        public virtual byte[] EncodeTagField() {
            byte[] result;

            // The tag width follows the highest non-zero byte: 0x9F02 gives 9F 02, 0x5A gives 5A
            // and 0xDF8101 gives DF 81 01. Bits above the low 24 are not written.
            if ((tag & 0x00ff0000) != 0) {
                result = new byte[3];
                result[0] = (byte)((tag >> 16) & 0xff);
                result[1] = (byte)((tag >> 8) & 0xff);
                result[2] = (byte)(tag & 0xff);
            } else if ((tag & 0x0000ff00) != 0) {
                result = new byte[2];
                result[0] = (byte)(tag >> 8);
                result[1] = (byte)(tag & 0xff);
            } else {
                result = new byte[1];
                result[0] = (byte)tag;
            }
            return result;
        }

        public virtual byte[] EncodeLengthField() {
            byte[] result;
            int valueLength = value != null ? value.Length : 0;

            // Lengths up to 127 use one byte; longer ones use 0x81 to 0x83 followed by one to
            // three length bytes. For example, 100 gives 64, 200 gives 81 C8 and 300 gives 82 01
            // 2C.
            if (valueLength <= 127) {
                result = new byte[1];
                result[0] = (byte)valueLength;
            } else if (valueLength <= 255) {
                result = new byte[2];
                result[0] = 0x81;
                result[1] = (byte)valueLength;
            } else if (valueLength <= 65535) {
                result = new byte[3];
                result[0] = 0x82;
                result[1] = (byte)((valueLength >> 8) & 0xff);
                result[2] = (byte)(valueLength & 0xff);
            } else {
                result = new byte[4];
                result[0] = 0x83;
                result[1] = (byte)((valueLength >> 16) & 0xff);
                result[2] = (byte)((valueLength >> 8) & 0xff);
                result[3] = (byte)(valueLength & 0xff);
            }
            return result;
        }
    }
}
