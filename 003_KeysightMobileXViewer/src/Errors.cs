namespace Keysight.MobileX
{
    /// <summary>
    /// Error codes the viewer reports in an mApp's "mAppLoadingErrorCode" status.
    /// </summary>
    public enum Errors
    {
        /// <summary>Loading the mApp failed for a reason not listed below.</summary>
        KFS_KfMAppException = 1,
        /// <summary>The mApp's plugin did not answer the request for its GUI.</summary>
        KFS_MAppUnreachable = 2,
        /// <summary>The plugin's answer holds no GUI zip with res/layout/main.xml.</summary>
        KFS_MAppGuiInvalid = 3
    }
}
