namespace Lordaren.Core.Security
{
    /// <summary>
    /// The system user that the job scheduler signs in as.
    /// </summary>
    public class SystemSettings
    {
        public string SysUserLogin { get; set; } = string.Empty;
        public string SysUserPassword { get; set; } = string.Empty;
    }
}
