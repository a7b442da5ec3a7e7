using System.Collections.Generic;
using Bhaptics.Tact;

namespace TorviLor.Bluetooth
{
    /// <summary>
    /// A kind of device, known by the appearance value it advertises (RawValue). Name is what
    /// UriHelper maps to the update picture; FirmwareService names its firmware on the update
    /// server; a device with two candidate positions can be worn on either side.
    /// </summary>
    public class Product
    {
        public static readonly List<Product> Products = new List<Product>
        {
            new Product(1, "Tactot", "tactot", PositionType.Vest),
            new Product(2, "Tactosy", "tactosy", PositionType.ForearmL, PositionType.ForearmR),
            new Product(3, "Tactal", "tactal", PositionType.Head),
            new Product(4, "TactosyH", "tactosyh", PositionType.HandL, PositionType.HandR),
            new Product(5, "TactosyF", "tactosyf", PositionType.FootL, PositionType.FootR),
        };

        public Product(ushort rawValue, string name, string firmwareService, params PositionType[] candidatePositions)
        {
            RawValue = rawValue;
            Name = name;
            FirmwareService = firmwareService;
            CandidatePositions = new List<PositionType>(candidatePositions);
        }

        public ushort RawValue { get; }
        public string Name { get; }
        public string FirmwareService { get; }
        public List<PositionType> CandidatePositions { get; }

        /// <summary>Null for an unknown value.</summary>
        public static Product Find(ushort rawValue)
        {
            return Products.Find(product => product.RawValue == rawValue);
        }
    }

    public static class PositionTypeExtensions
    {
        /// <summary>True for the positions of products that can be worn on either side.</summary>
        public static bool CanChangePosition(this PositionType position)
        {
            return Product.Products.Exists(product =>
                product.CandidatePositions.Count > 1 && product.CandidatePositions.Contains(position));
        }
    }
}
