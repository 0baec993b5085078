/*
 * Static helpers convert integers to and from bit lists and binary strings, and read a member name
 * from a lambda. IntToBitList and BitListToInt both put the least significant bit first, so each
 * inverts the other for values from 0 to 2^len - 1; ToBinString puts the most significant bit
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace VMGRBase.Common
{
    public class ConvertClass
    {
        /// <summary>
        /// 整數轉成 2進位
        /// </summary>
        /// <param name="value"></param>
        /// <param name="len"></param>
        /// <returns></returns>
        public static List<int> IntToBitList(int value, int len)
        {
            int data = value;
            int dataCnt = len;
            List<int> dataBitList = new List<int>();
            List<int> value_bit_list_invert;

            // Walks the weights 2^(i+1) from high to low, taking the remainder each time the value
            // reaches a weight, then settles bit 0 by testing data. For example, 5 with len 4
            // gives 0,1,0,1 here, which is reversed to 1,0,1,0 for the return.
            for (int i = dataCnt - 2; i >= 0; i--)
            {
                if (data >= (2 << i))
                {
                    data = data % (2 << i);
                    dataBitList.Add(1);
                }
                else
                {
                    dataBitList.Add(0);
                }
            }
            if (data == 1)
            {
                dataBitList.Add(1);
            }
            else
            {
                dataBitList.Add(0);
            }

            value_bit_list_invert = new List<int>();
            for (int i = dataBitList.Count - 1; i >= 0; i--)
            {
                value_bit_list_invert.Add(dataBitList[i]);
            }

            return value_bit_list_invert;
        }

        /// <summary>
        /// 2進位串列轉 整數
        /// </summary>
        /// <param name="bitList"></param>
        /// <returns></returns>
        public static int BitListToInt(List<int> bitList)
        {
            int getInt = 0;
            List<int> bits = new List<int>();
            bits = bitList;
            // Index 0 counts as 1, and each index i from 1 up counts 2 << (i - 1), which is 2^i;
            // for example [1,0,1,0] gives 1 + 4 = 5.
            for (int i = 0; i <= bits.Count() - 1; i++)
            {
                if (i - 1 != -1)
                {
                    getInt += (2 << (i - 1)) * bits[i];
                }
                else
                {
                    getInt += bits[i];
                }
            }
            return getInt;
        }

        public static string ToBinString(int value, int len)
        {
            // Recurses on value >> 1 so the higher bits come first, then appends the lowest bit.
            // The null returned when len is 1 concatenates as empty, so 5 with len 4 gives "0101".
            return (len > 1 ? ToBinString(value >> 1, len - 1) : null) + "01"[value & 1];
        }
        public static string GetMemberName<T>(Expression<Func<T>> memberExpression)
        {
            // The lambda body must be a member access, such as () => x.Name, which returns "Name";
            // any other body throws on this cast.
            MemberExpression expressionBody = (MemberExpression)memberExpression.Body;
            return expressionBody.Member.Name;
        }
    }
}
