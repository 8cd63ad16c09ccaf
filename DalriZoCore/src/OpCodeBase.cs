/*
 * Wraps a 16-bit packet opcode that callers fix at construction; only subclasses can change it,
 * through the protected setter.
 */
using System;

namespace DalriZoCore
{
    public class OpCodeBase
    {
        private UInt16 opcodeValue;

        public OpCodeBase(UInt16 val)
        {
            opcodeValue = val;
        }

        public UInt16 Value
        {
            get
            {
                return opcodeValue;
            }

            protected set
            {
                opcodeValue = value;
            }
        }
    }
}
