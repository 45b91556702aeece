/*
 * Group-ensure result: success flag plus the found or created group record.
 */
namespace pl.elmetix.eViewCore
{
    /// <summary>Odpowiedź POST .../api/devices/groups/ensure.</summary>
    public sealed class EViewApiGroupResponse
    {
        public bool Ok { get; set; }
        public EViewApiGroupDto Group { get; set; }
    }
}
