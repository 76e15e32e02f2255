/*
 * One call's record inside an ApiLogModel, matched by guid. The example sets only guid.
 */
using System;

namespace Torvoza.Kingshop.Entity
{
    public class ApiLogParameter
    {
        public Guid guid { get; set; }

        public DateTime RequestDateTime { get; set; }

        public string Result { get; set; }

        public bool IsSuccess { get; set; }

        public string RequestParam { get; set; }

        public string ThirdApiName { get; set; }
    }
}
