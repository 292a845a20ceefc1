namespace Ralnevan.Comm.Utilities
{
    /// <summary>
    /// CRC-16 with the CCITT polynomial 0x1021, most significant bit first and no final XOR.
    /// Starting from zero, the bytes of "123456789" give 0x31C3.
    /// </summary>
    public class CRC16Ccitt
    {
        /// <summary>
        /// The value the register holds before the first byte.
        /// </summary>
        public enum InitialCrcValue { Zeros = 0 }

        private const ushort Polynomial = 0x1021;
        private readonly ushort _initialValue;

        public CRC16Ccitt( InitialCrcValue initialValue )
        {
            _initialValue = (ushort)initialValue;
        }

        public ushort ComputeChecksum( byte[] bytes )
        {
            ushort crc = _initialValue;
            foreach ( byte b in bytes )
            {
                crc ^= (ushort)( b << 8 );
                for ( int i = 0; i < 8; i++ )
                {
                    crc = ( crc & 0x8000 ) != 0 ? (ushort)( ( crc << 1 ) ^ Polynomial ) : (ushort)( crc << 1 );
                }
            }
            return crc;
        }
    }
}
