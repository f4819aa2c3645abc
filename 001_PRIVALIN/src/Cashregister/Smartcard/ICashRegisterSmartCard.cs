using System;

namespace Cashregister.Smartcard
{
    public interface ICashRegisterSmartCard
    {
        Boolean Hdl();
        String ZfVa(String Set);
        Byte[] Sign(String pin, Byte[] SHA256HASH);
        String Err();
        Byte[] ReadCertificateByte();
    }
}
