namespace Zalbevan
{
    using System;

    /// <summary>The kinds of device the program knows.</summary>
    public enum DeviceType
    {
        CreatorCI,
        ZalbevanCt,
        Original,
        Revised,
        ZalbevanLive,
        ZalbevanLiveS,
        IxtelinStreamController,
        IxtelinStreamControllerX,
    }
}
