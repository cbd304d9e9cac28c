// Stands in for the ChipDNA ClientLib's RequestQueueRunCompletedObject: reads a RequestQueueRunCompleted event,
// whose parameters are REQUEST_QUEUE_TYPE and the counts REQUEST_QUEUE_RUN_TOTAL, _SUCCEEDED and _FAILED.
using System;

namespace Zaltavex.ChipDna
{
    public class RequestQueueRunCompletedObject
    {
        public RequestQueueTypes RequestQueueType { get; private set; }
        public int Total { get; private set; }
        public int Succeeded { get; private set; }
        public int Failed { get; private set; }

        public static RequestQueueRunCompletedObject ParseFromResponse(EventParameters parameters)
        {
            int Count(string key) => parameters.GetValue(key, out string value) ? int.Parse(value) : 0;

            parameters.GetValue(ParameterKeys.REQUEST_QUEUE_TYPE, out string type);
            return new RequestQueueRunCompletedObject
            {
                RequestQueueType = type == null ? RequestQueueTypes.Pending : (RequestQueueTypes)Enum.Parse(typeof(RequestQueueTypes), type, true),
                Total = Count(ParameterKeys.REQUEST_QUEUE_RUN_TOTAL),
                Succeeded = Count(ParameterKeys.REQUEST_QUEUE_RUN_SUCCEEDED),
                Failed = Count(ParameterKeys.REQUEST_QUEUE_RUN_FAILED)
            };
        }

        public override string ToString() =>
            $"Request Queue Run Completed: [REQUEST_QUEUE_TYPE, {RequestQueueType}][Total, {Total}][Succeeded, {Succeeded}][Failed, {Failed}]";
    }
}
