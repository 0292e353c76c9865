// ReSharper disable StringLiteralTypo
// ReSharper disable FieldCanBeMadeReadOnly.Local
#pragma warning disable 168

namespace CalreVex.WaspClassLibrary
{
    /// <summary>
    /// SDM Pod collection class.
    /// </summary>
    public class SdmPodCollection : GenericSensorCollection<SdmPod>
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public SdmPodCollection()
        {
        }
    }
}
