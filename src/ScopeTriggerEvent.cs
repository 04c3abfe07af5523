/*
 * Names two trigger edges, rising and falling, as 1 and 2.
 */
namespace Circuit
{
    public enum ScopeTriggerEvent
    {
        RisingEdge = 1,
        FallingEdge = 2
    }
}
