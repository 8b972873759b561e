// Stand-in for the product's licence, which cannot be had here: it grants no supplier items
// (not unlimited, a limit of 0). SesInfo always uses it, and nothing may replace or widen it.
namespace Pims
{
    public sealed class StandInPimsLicense : IPimsLicense
    {
        public bool UnlimitedSupplierItems => false;
        public long NumberOfSupplierItems => 0;
    }
}
