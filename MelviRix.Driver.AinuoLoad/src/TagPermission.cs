using MelviRix.Data.Core;

namespace MelviRix.Driver.AinuoLoad
{
    /// <summary>
    /// Access bits a channel's type carries beside its data type: a channel the driver can set
    /// has the output bit of DataType; a read-only channel adds nothing.
    /// </summary>
    public enum TagPermission : long
    {
        Read = 0,
        Write = DataType.OutputMask,
    }
}
