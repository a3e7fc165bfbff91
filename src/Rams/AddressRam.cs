/*
 * An address record whose equality compares all five strings by value.
 */
namespace TalroNix.OnePassword.Rams
{
    public sealed class AddressRam
    {
        public string Street;
        public string City;
        public string Country;
        public string Zip;
        public string State;

        public override bool Equals(object obj)
        {
            var address = obj as AddressRam;

            return address != null
                   && address.Street == Street
                   && address.City == City
                   && address.Country == Country
                   && address.Zip == Zip
                   && address.State == State;
        }

        public override int GetHashCode()
        {
            // Equal addresses give equal concatenations and so equal hashes. Different splits,
            // such as "ab"+"c" and "a"+"bc", share a hash but stay unequal.
            return (Street + City + Country + Zip + State)?.GetHashCode() ?? 0;
        }
    }
}
