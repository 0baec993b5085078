/*
 * Company records and the reply that carries them: CompanyObject pairs a result code and message
 * with a list of Company entries and a separate list of parent strings.
 */
using System;
using System.Collections.Generic;

namespace Aldevel.WebAPI.Cmd
{
    public class Company
    {
        public String CompanyID { get; set; }
        public String CompanyName { get; set; }
        public String Description { get; set; }
        public String ParentCompany { get; set; }
        public String DomainName { get; set; }
        public String IsActive { get; set; }
    }

    public class CompanyObject
    {
        public String code { get; set; }
        public String msg { get; set; }
        public List<Company> cmpylist { get; set; }
        public List<String> parentlist { get; set; }
    }

}
