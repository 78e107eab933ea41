using System;

namespace Lanlara.SmartCard {
    /// <summary>
    /// BER-TLV lookup as used by EMV: multi-byte tags, short and long length forms, and descent
    /// into constructed (template) tags.
    /// </summary>
    public class Tlv {
        /// <summary>
        /// Returns the Tag-Value from the string with Tag-Length-Value struct.
        /// </summary>
        /// <param name="TLV">The string with Tag-Length-Value struct.</param>
        /// <param name="tag">The hexadecimal TAG.</param>
        /// <returns>Returns the Value with defined Tag or NULL if there is no defined tag in the string.</returns>
        public static string GetValue(string TLV, string tag) {
            byte[] tlv = StringConvert.HexStringToByteArray(TLV);
            byte[] _tag = StringConvert.HexStringToByteArray(tag);

            byte[] _value = GetValue(tlv, 0, tlv.Length, _tag);
            // A missing tag gives null rather than an empty string, so callers can tell an absent
            // tag from a zero-length value.
            if(_value != null)
                return StringConvert.ByteArrayToHexString(_value);
            else
                return null;
        }

        /// <summary>
        /// Returns the TAG-Value from byte array with the Tag-Length-Value struct.
        /// </summary>
        /// <param name="TLV">The string with Tag-Length-Value struct.</param>
        /// <param name="offset">An offset of the first byte in the TLV from which the calculation will begin.
        /// Can be zero</param>
        /// <param name="len">The length of the TLV in bytes.</param>
        /// <param name="tag">The hexadecimal TAG.</param>
        /// <returns>Returns the Value with defined Tag or NULL if there is no defined tag in the byte array.</returns>
        public static byte[] GetValue(byte[] TLV, int offset, int len, byte[] tag)
        {
            byte[] _value;

            //calculate the length of the structure
            len = len + offset;

            // From here on len is an end index, not a length: for offset 5 and len 10 the scan
            // covers indexes 5 to 14.
            int i = offset;
            while(i < len)
            {
                int tag_len;

                //definition of length in bytes of the TAG
		        if((TLV[i] & 0x1F) == 0x1F)
		        {
			        //bits 1-5 are set. This is format of length more than 1 byte
			        for(tag_len = 2; i + tag_len - 1 < len; tag_len++)
			        {
				        // In multi-byte tags, each following byte with bit 8 set means another tag
				        // byte follows; for example 9F 02 stops after two bytes because 0x02 has
				        // bit 8 clear.
				        if ((TLV[i + tag_len - 1] & 0x80) == 0x00)
				        {
					        //and some control about the end of the structure
					        //if next bit after this byte is set to zero, than current byte is the last
 					        //and a very important thing - bit 6 of the first value can;t be set to one
					        break;
				        }
			        }
		        }
		        else
		        {
			        tag_len = 1;
		        }
                int value_len;
                int start_value;

		        // At least one length byte must follow the tag inside the bounds.
		        if(i + tag_len >= len)
			        return null; //the structure ends before the length of the value

		        if((TLV[i + tag_len] & 0x80) == 0x00)
		        {
			        //the length of the value is defined in one byte only
			        value_len = TLV[i + tag_len];
			        start_value = i+(tag_len+1);
		        }
		        else
		        {
			        int byte_length;

			        //the length of the value coded in two or more bytes
			        byte_length = TLV[i+tag_len] & 0x7F;

			        // More than four length bytes could not fit in an int, so such lengths are
			        // rejected.
			        if(byte_length > 4)
				        return null; //the value is too length

			        if(i + tag_len + byte_length >= len)
				        return null; //the length bytes go beyond the structure

			        //convert the binary value into the integer
                    int j = 0;
			        value_len = 0;
			        for(; j < byte_length; j++)
			        {
				        value_len = value_len << 8;
				        // Length bytes are big-endian: 82 01 2C gives 0x012C = 300 bytes.
				        value_len += TLV[i+tag_len+1+j] & 0xFF;				
			        }
			        start_value = i + (tag_len+1+byte_length);
		        }

		        // A four-byte length can overflow to a negative number, so both bounds are checked
		        // before copying.
		        if(value_len < 0 || value_len > len - start_value)
			        return null; //the value goes beyond the structure

		        //check the tag
		        if(tag_len == tag.Length && Util.memcmp(tag, 0, TLV, i, tag_len) == 0)
		        {
			        //the data is found
			        _value = new byte[value_len];
			        Util.memcpy(_value, 0, TLV, start_value, value_len);
			        return _value;
		        }

		        // Bit 6 of the first tag byte marks a constructed tag; its value is searched
		        // recursively, and the search continues past it if nothing is found.
		        if((TLV[i] & 0x20) == 0x20)
		        {
			        //was found template tag. let's search for the tag inserted in the value of this tag
			        _value = GetValue(TLV, start_value, value_len, tag);
			        if(_value != null)
				        return _value;
		        }

                // Moves to the next sibling; a zero value_len still advances because start_value
                // is past the header.
                i = start_value + value_len;
            }

            return null;
        }

        /// <summary>
        /// Extracts TAG from Tag-Length-Value structure
        /// </summary>
        /// <param name="TLV">String with HEX encoded TLV structure</param>
        /// <returns>HEX string with TAG encoded</returns>
        public static string ExtractTag(string TLV)
        {
            byte[] tlv = StringConvert.HexStringToByteArray(TLV);
		    //definition of length in bytes of the TAG
            int tag_len;
		    if((tlv[0] & 0x1F) == 0x1F)
		    {
			    //bits 1-5 are set. This is format of length more than 1 byte
			    for(tag_len = 2; tag_len - 1 < tlv.Length; tag_len++)
			    {
				    if ((tlv[tag_len - 1] & 0x80) == 0x00)
				    {
					    //and some control about the end of the structure
					    //if next bit after this byte is set to zero, than current byte is the last
                        //and a very important thing - bit 6 of the first value can;t be set to one
					    break;
				    }
			    }
		    }
		    else
		    {
			    tag_len = 1;
		    }
            return StringConvert.ByteArrayToHexString(tlv, 0, tag_len);
        }
    }
}
