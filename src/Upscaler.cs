namespace ZennoLor;

/// <summary>
/// Upscaling method selection for temporal upscaling.
/// </summary>
enum Upscaler {
    /// <summary>
    /// No temporal upscaling - use native Unity rendering
    /// </summary>
    None = 0,

    /// <summary>
    /// NVIDIA DLSS temporal upscaling.
    /// </summary>
    DLSS = 1,

    /// <summary>
    /// AMD FSR 3 temporal upscaling.
    /// </summary>
    FSR3 = 2,

    /// <summary>
    /// AMD FSR 4 upscaling.
    /// </summary>
    FSR4 = 3,

    /// <summary>
    /// Intel XeSS (Xe Super Sampling) temporal upscaling.
    /// </summary>
    XeSS = 4,
}
