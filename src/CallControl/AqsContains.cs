/*
 * Builds an AQS contains term; for example, property Name and value mic give Name:~~"mic".
 */
using GNAudio.DeviceApis.DeviceAbstractions.Queries;

namespace Fenlario.DeviceConnector.CallControl
{
    internal class AqsContains : IAqsExpression
    {
        private string property;
        private string value;

        public AqsContains(string property, string value)
        {
            this.property = property;
            this.value = value;
        }

        public string Query => $"{property}:~~\"{value}\"";
    }
}
