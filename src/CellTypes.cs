using System;

namespace MS3_Patch
{
    /// <summary>
    /// Modem type code that GetCellType in M3DllInfo.dll reports.
    /// </summary>
    public enum CellType : UInt16
    {
        Unknown = 0,
        TypeEM7455 = 1,
        TypeEM7430 = 2
    }

    /// <summary>
    /// Modem driver package installed. Invalid: not yet read. Unknown: no known package installed.
    /// _5223wu is build 5223 from Windows Update rather than from the patch.
    /// </summary>
    public enum CellPackage
    {
        Invalid,
        Unknown,
        _5002,
        _5048,
        _5223,
        _5223wu
    }

    /// <summary>
    /// Antenna rank, worst to best; AntennaStatus compares ranks by this order.
    /// </summary>
    public enum AntennaRank
    {
        INCONCLUSIVE,
        BAD,
        FAIR,
        GOOD,
        EXCELLENT
    }
}
