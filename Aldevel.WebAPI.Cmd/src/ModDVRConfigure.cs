/*
 * Reply shapes for DVR configuration calls: each carries a code and a message, plus one of these:
 * configuration text, a qid from a set request, or a success value held as a string.
 */
using System;

namespace Aldevel.WebAPI.Cmd
{
    public class GetDvrConfigObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public String dvrconfig { get; set; }
    }
    public class SetDvrConfigObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public String qid { get; set; }
    }
    public class StatusDvrConfigObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public String success { get; set; }
    }
}
