/*
 * Trace levels: BACException traces at Error, and TraceMessage traces at Transfer.
 */
namespace DDBAC.Net
{
	public enum BACMonitorTraceLevel
	{
		Transfer,
		Error
	}
}
