// Stand-in for GNAudio.DeviceApis.DeviceAbstractions.Queries: device queries in the AQS form the
// device-enumeration stand-in parses (clauses joined by " AND ", each `prop:=value` or `prop:~~"value"`).
using System;

namespace GNAudio.DeviceApis.DeviceAbstractions.Queries
{
    public interface IAqsExpression
    {
        string Query { get; }
    }

    public sealed class AqsGuid : IAqsExpression
    {
        private readonly Guid value;

        public AqsGuid(Guid value)
        {
            this.value = value;
        }

        public string Query => value.ToString("B");
    }

    public static class AqsExpressionExtensions
    {
        public static IAqsExpression AndEquals(this IAqsExpression left, string property, IAqsExpression value) =>
            new AqsAndEquals(left, property, value);

        private sealed class AqsAndEquals : IAqsExpression
        {
            private readonly IAqsExpression left;
            private readonly string property;
            private readonly IAqsExpression value;

            public AqsAndEquals(IAqsExpression left, string property, IAqsExpression value)
            {
                this.left = left;
                this.property = property;
                this.value = value;
            }

            public string Query => $"{left.Query} AND {property}:={value.Query}";
        }
    }
}
