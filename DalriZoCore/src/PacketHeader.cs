/*
 * Converts between a PacketHeader and its fixed seven-byte wire form: byte 0 holds the version,
 * bytes 1–2 the opcode and bytes 3–6 the length, both in network (big-endian) order.
 * ToPacketHeader decodes the bytes and GetBytes encodes them back, so each undoes the other.
 */
using System;
using System.Net;
using System.Diagnostics.CodeAnalysis;

namespace DalriZoCore
{
    /// <summary>
    /// Defines the Version, Opcode and Length of the packet
    /// </summary>
    public class PacketHeader
    {
        /// <summary>
        /// constant defining the header length
        /// </summary>
        public const int HeaderLength = 7;
    	
        /// <summary>
        /// Gets or sets the version.
        /// </summary>
        public byte Version
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the packet opcode.
        /// </summary>
        public ushort PacketOpcode
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the length.
        /// </summary>
        public uint Length
        {
            get;
            set;
        }

        /// <summary>
        /// Return a <see cref=" PacketHeader "/> object populated based on 
        /// the packet header bytes.
        /// </summary>
        /// <param name="packetHeader">contains packet data</param>
        /// <returns> a <see cref=" PacketHeader "/> object </returns>
        [SuppressMessage("Microsoft.Usage", "CA2208:InstantiateArgumentExceptionsCorrectly",
            Justification = @"Not a problem")]
        public static PacketHeader ToPacketHeader(byte[] packetHeader)
        {
            // The array must hold at least seven bytes, because BitConverter throws when it is
            // shorter. Bytes after the seventh are ignored.
            if (packetHeader == null)
                throw new ArgumentNullException("fourBytes");

            PacketHeader pktHeader = new PacketHeader();
            pktHeader.Version = packetHeader[0];
            ushort opcode = BitConverter.ToUInt16(packetHeader, 1);
            // BitConverter reads in host order, so NetworkToHostOrder reorders the big-endian
            // bytes. The signed cast keeps all 16 bits, so opcodes above 0x7FFF round-trip
            // unchanged.
            opcode = (ushort) IPAddress.NetworkToHostOrder((short)opcode);
            pktHeader.PacketOpcode = opcode;

            uint pktLength = BitConverter.ToUInt32(packetHeader, 3);
            // The four length bytes get the same treatment, and lengths above int.MaxValue also
            // survive the int cast.
            pktHeader.Length = (uint) IPAddress.NetworkToHostOrder((int)pktLength);
            return pktHeader;
        }

        /// <summary>
        /// Return a packet byte array
        /// </summary>
        /// <returns>byte array</returns>
        public byte[] GetBytes()
        {
            byte[] headerBytes = new byte[HeaderLength];
            headerBytes[0] = this.Version; 
            // For example, opcode 0x0102 and length 5 give the bytes 01 02 for the opcode and 00
            // 00 00 05 for the length, whatever the host's byte order.
            UInt16 netOrderOpcode = (UInt16) IPAddress.HostToNetworkOrder((Int16)this.PacketOpcode);
            byte[] netOrderOpcodeBytes = BitConverter.GetBytes(netOrderOpcode);
            UInt32 netOrderLen = (UInt32) IPAddress.HostToNetworkOrder((Int32)this.Length);
            byte[] netOrderLenBytes = BitConverter.GetBytes(netOrderLen);

            // The copies place the opcode at offset 1 and the length at offset 3, matching the
            // offsets ToPacketHeader reads.
            Array.Copy(netOrderOpcodeBytes, 0, headerBytes, 1, 2);
            Array.Copy(netOrderLenBytes, 0, headerBytes, 3, 4);

            return headerBytes;
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        /// <returns>A string that represents the current object.</returns>
        public override string ToString()
        {
            return String.Format("version: {0}, opcode: {1} (0x{1:X}), length: {2:D} (0x{2:X})",
                this.Version, this.PacketOpcode, this.Length);
        }
    }
}
