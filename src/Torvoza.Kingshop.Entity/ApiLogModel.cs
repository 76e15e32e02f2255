/*
 * One API log entry: its ID and its list of per-call parameters.
 */
using System;
using System.Collections.Generic;

namespace Torvoza.Kingshop.Entity
{
    public class ApiLogModel
    {
        public Guid ID { get; set; }

        public List<ApiLogParameter> Parameter { get; set; }
    }
}
