/*
 * Renders the items of a received message as one line of text by walking the message's item cursor
 * from its current position to the end. Each item becomes its type code with the element count in
 * parentheses, followed by its values; numeric types also show their byte size. For example, a
 * list of two holding ASCII "ABC" and an unsigned 2-byte pair 1 and 2 yields "L(2) A(3) ABC U2(2)
 * 1-2".
 */
namespace PriteTix
{
    using System;
    using System.Text;

    public class SecsAnalyzer
    {
        private CSecsRecvMsg RecvMsg { get; set; }

        public SecsAnalyzer(CSecsRecvMsg recvMsg)
        {
            RecvMsg = recvMsg;
        }

        /// <summary>
        /// Reads the current item before advancing, so the first item printed is wherever the
        /// cursor already stands, and the cursor ends up past the last item. A space is added only
        /// when Next reports another item, so there is no trailing space. An ITEM_NONE item adds no
        /// text but still gets a separating space if more items follow.
        /// </summary>
        public String GetMessageText()
        {
            StringBuilder sb = new StringBuilder();
            bool bResult = false;

            do
            {
                CSecsCommon.ESecsItemType type = RecvMsg.GetItemType();
                int count = RecvMsg.GetItemCount();

                switch (type)
                {
                    case CSecsCommon.ESecsItemType.ITEM_L:
                        sb.Append(String.Format("L({0})", count));
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_BIN:
                        // BitConverter writes each byte as two hex digits joined by hyphens, for
                        // example 0A-FF.
                        sb.Append(String.Format("BIN({0}) {1}", count, BitConverter.ToString(RecvMsg.GetItemBIN())));
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_BOO:
                        sb.Append(String.Format("BOO({0}) {1}", count, BitConverter.ToString(RecvMsg.GetItemBOO())));
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_A:
                        sb.Append(String.Format("A({0}) {1}", count, RecvMsg.GetItemA()));
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_I1:
                    case CSecsCommon.ESecsItemType.ITEM_I2:
                    case CSecsCommon.ESecsItemType.ITEM_I4:
                    case CSecsCommon.ESecsItemType.ITEM_I8:
                        sb.Append(String.Format("I{0}({1}) ", GetNumItemSize(type), count));
                        AppendArrayValues(RecvMsg.GetItemI(), ref sb);
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_F4:
                    case CSecsCommon.ESecsItemType.ITEM_F8:
                        sb.Append(String.Format("F{0}({1}) ", GetNumItemSize(type), count));
                        AppendArrayValues(RecvMsg.GetItemF(), ref sb);
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_U1:
                    case CSecsCommon.ESecsItemType.ITEM_U2:
                    case CSecsCommon.ESecsItemType.ITEM_U4:
                    case CSecsCommon.ESecsItemType.ITEM_U8:
                        sb.Append(String.Format("U{0}({1}) ", GetNumItemSize(type), count));
                        AppendArrayValues(RecvMsg.GetItemU(), ref sb);
                        break;

                    case CSecsCommon.ESecsItemType.ITEM_NONE:
                        break;

                    default:
                        // Unhandled item types are shown as a placeholder rather than stopping the
                        // output.
                        sb.Append("???");
                        break;
                }

                bResult = RecvMsg.Next();

                if (bResult)
                {
                    sb.Append(" ");
                }
            }
            while (bResult);

            return sb.ToString();
        }

        /// <summary>
        /// Maps a numeric type to its element width in bytes. It is called only from the numeric
        /// cases above and throws for any other type.
        /// </summary>
        private int GetNumItemSize(CSecsCommon.ESecsItemType type)
        {
            switch (type)
            {
                case CSecsCommon.ESecsItemType.ITEM_I1:
                case CSecsCommon.ESecsItemType.ITEM_U1:
                    return 1;

                case CSecsCommon.ESecsItemType.ITEM_I2:
                case CSecsCommon.ESecsItemType.ITEM_U2:
                    return 2;

                case CSecsCommon.ESecsItemType.ITEM_I4:
                case CSecsCommon.ESecsItemType.ITEM_U4:
                case CSecsCommon.ESecsItemType.ITEM_F4:
                    return 4;

                case CSecsCommon.ESecsItemType.ITEM_I8:
                case CSecsCommon.ESecsItemType.ITEM_U8:
                case CSecsCommon.ESecsItemType.ITEM_F8:
                    return 8;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Joins the values with hyphens and no spaces, so 1, 2, 3 becomes 1-2-3; an empty array
        /// adds nothing.
        /// </summary>
        private void AppendArrayValues<T>(T[] values, ref StringBuilder sb)
        {
            bool first = true;

            foreach (T t in values)
            {
                if (first)
                {
                    first = false;
                }
                else
                {
                    sb.Append("-");
                }

                sb.Append(t);
            }
        }
    }
}
