using System;
using System.Collections.Generic;
using RENDANOR.masp1.Shared;

namespace RENDANOR.StdCmdSet.Shared.Base
{
    /// <summary>
    ///     CAN filter object
    /// </summary>
    public class CanFilter
    {
        /// <summary>
        ///     Streaming mode
        /// </summary>
        public bool Streaming;

        /// <summary>
        ///     Mask mode for CANny (overwritten by filter mode of streaming mode is active)
        /// </summary>
        public bool MaskModeForCanny;

        /// <summary>
        ///     Enable CAN filtering
        /// </summary>
        public bool GlobalEnable;

        /// <summary>
        ///     Reject unknown identifier (CAN 1 - external)
        /// </summary>
        public bool RemoveIdsCan1External;

        /// <summary>
        ///     Reject unknown identifier (CAN 2 - onboard) flag
        /// </summary>
        public bool RemoveIdsCan2Onboard;

        /// <summary>
        ///     CAN controller
        /// </summary>
        public CanController Controller;

        /// <summary>
        ///     List of 29-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter/mask values, values must be paired, i.e. 29 Bit filter -> mask value -> 29
        ///         Bit filter -> mask value
        ///     </para>
        ///     <para>
        ///     All messages with ID "0x11223344" shall pass the filter: [0x11223344, 0x1FFFFFFF]
        ///     All messages within the range from "0x11223344"+"1" to "0x11223344"+"6" shall pass the filter: [0x11223344, 0x1FFFFFF8]
        ///     </para>
        /// </summary>
        public List<uint> CanExternal32BitMask;

        /// <summary>
        ///     List of 29-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </summary>
        public List<uint> CanExternal32BitList;

        /// <summary>
        ///     List of 11-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter/mask values, values must be paired, i.e. 11 Bit filter -> mask value -> 11
        ///         Bit filter -> mask value
        ///     </para>
        ///     <para>
        ///     All messages with ID "0x123" shall pass the filter: [0x123, 0x7FF]
        ///     All messages within the range from "0x123"+"1" to "0x123"+"6" shall pass the filter: [0x123, 0x7F8]
        ///     </para>
        /// </summary>
        public List<ushort> CanExternal16BitMask;

        /// <summary>
        ///     List of 11-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </summary>
        public List<ushort> CanExternal16BitList;

        /// <summary>
        ///     List of 29-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter/mask values, values must be paired, i.e. 29 Bit filter -> mask value -> 29
        ///         Bit filter -> mask value
        ///     </para>
        ///     <para>
        ///     All messages with ID "0x11223344" shall pass the filter: [0x11223344, 0x1FFFFFFF]
        ///     All messages within the range from "0x11223344"+"1" to "0x11223344"+"6" shall pass the filter: [0x11223344, 0x1FFFFFF8]
        ///     </para>
        /// </summary>
        public List<uint> CanOnboard32BitMask;

        /// <summary>
        ///     List of 29-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </summary>
        public List<uint> CanOnboard32BitList;

        /// <summary>
        ///     List of 11-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter/mask values, values must be paired, i.e. 11 Bit filter -> mask value -> 11
        ///         Bit filter -> mask value
        ///     </para>
        ///     <para>
        ///     All messages with ID "0x123" shall pass the filter: [0x123, 0x7FF]
        ///     All messages within the range from "0x123"+"1" to "0x123"+"6" shall pass the filter: [0x123, 0x7F8]
        ///     </para>
        /// </summary>
        public List<ushort> CanOnboard16BitMask;

        /// <summary>
        ///     List of 11-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </summary>
        public List<ushort> CanOnboard16BitList;

        #region Constructors

        /// <summary>
        ///     .ctor
        /// </summary>
        public CanFilter()
        {
            // Leaves all eight lists empty rather than null, so Serialize can read Count on every
            // list without null checks.
            DefaultConstructor();
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">CAN controller</param>
        /// <param name="filter">Filter mask (29 bit)</param>
        /// <param name="mask">Mask (29 bit)</param>
        public CanFilter(CanController controller, uint filter, uint mask)
        {
            // Runs first so the three lists not filled below end up empty instead of null.
            DefaultConstructor();

            // Only the pair for the chosen controller is filled. Any controller value other than
            // Can1External goes to the on-board lists.
            if (controller == CanController.Can1External)
                CanExternal32BitMask = new List<uint> {filter, mask};
            else
                CanOnboard32BitMask = new List<uint> {filter, mask};

            // Set because this constructor always builds exactly one filter/mask pair.
            MaskModeForCanny = true;
            Controller = controller;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="controller">CAN controller</param>
        /// <param name="filter">Filter mask (11 bit)</param>
        /// <param name="mask">Mask (11 bit)</param>
        public CanFilter(CanController controller, ushort filter, ushort mask)
        {
            DefaultConstructor();

            // Same split as the 29-bit constructor, but into the 11-bit mask lists.
            if (controller == CanController.Can1External)
                CanExternal16BitMask = new List<ushort> {filter, mask};
            else
                CanOnboard16BitMask = new List<ushort> {filter, mask};

            MaskModeForCanny = true;
            Controller = controller;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="removeAllIds">Reject all unkown CAN IDs</param>
        /// <param name="controller">CAN controller</param>
        /// <param name="standardIdsList">List of 11 bit IDs</param>
        /// <param name="extendedIdsList">List of 29 Bit IDs</param>
        public CanFilter(bool removeAllIds, CanController controller, List<ushort> standardIdsList,
            List<uint> extendedIdsList)
        {
            // Starts from empty lists so that Serialize still gets non-null lists for the other
            // controller.
            DefaultConstructor();

            // Only the reject flag and lists for the chosen controller are set. The caller's list
            // instances are stored by reference, so later changes to them show up in the
            // serialized output.
            if (controller == CanController.Can1External)
            {
                RemoveIdsCan1External = removeAllIds;
                CanExternal16BitList = standardIdsList;
                CanExternal32BitList = extendedIdsList;
            }
            else
            {
                RemoveIdsCan2Onboard = removeAllIds;
                CanOnboard16BitList = standardIdsList;
                CanOnboard32BitList = extendedIdsList;
            }

            Controller = controller;
        }

        /// <summary>
        ///     .ctor
        /// </summary>
        /// <param name="streaming">Allow streaming mode</param>
        /// <param name="controller">CAN controller</param>
        /// <param name="canExternal32BitMask">List of 29-bit filter/mask tuples on CAN 1 - external</param>
        /// <param name="canExternal32BitList">
        ///     List of 29-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canExternal16BitMask">List of 11-bit filter/mask tuples on CAN 1 - external</param>
        /// <param name="canExternal16BitList">
        ///     List of 11-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canOnboard32BitMask">List of 29-bit filter/mask tuples on CAN 2 - on-board</param>
        /// <param name="canOnboard32BitList">
        ///     List of 29-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canOnboard16BitMask">List of 11-bit filter/mask tuples on CAN 2 - on-board</param>
        /// <param name="canOnboard16BitList">
        ///     List of 11-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        public CanFilter(bool streaming, CanController controller, List<uint> canExternal32BitMask,
            List<uint> canExternal32BitList, List<ushort> canExternal16BitMask, List<ushort> canExternal16BitList,
            List<uint> canOnboard32BitMask, List<uint> canOnboard32BitList, List<ushort> canOnboard16BitMask,
            List<ushort> canOnboard16BitList)
        {
            // This constructor does not call DefaultConstructor. A null list argument stays null
            // and makes Serialize throw when it reads Count. MaskModeForCanny and both reject
            // flags keep their default of false.
            Streaming = streaming;

            CanExternal32BitMask = canExternal32BitMask;
            CanExternal32BitList = canExternal32BitList;
            CanExternal16BitMask = canExternal16BitMask;
            CanExternal16BitList = canExternal16BitList;

            CanOnboard32BitMask = canOnboard32BitMask;
            CanOnboard32BitList = canOnboard32BitList;
            CanOnboard16BitMask = canOnboard16BitMask;
            CanOnboard16BitList = canOnboard16BitList;

            Controller = controller;
        }

        /// <summary>
        ///     .ctor
        ///     <para>
        ///         Objects will be transmitted via CAN 1 - external
        ///     </para>
        /// </summary>
        /// <param name="streaming">Allow streaming mode</param>
        /// <param name="canExternal32BitMask">List of 29-bit filter/mask tuples on CAN 1 - external</param>
        /// <param name="canExternal32BitList">
        ///     List of 29-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canExternal16BitMask">List of 11-bit filter/mask tuples on CAN 1 - external</param>
        /// <param name="canExternal16BitList">
        ///     List of 11-bit filter/mask tuples on CAN 1 - external
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canOnboard32BitMask">List of 29-bit filter/mask tuples on CAN 2 - on-board</param>
        /// <param name="canOnboard32BitList">
        ///     List of 29-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 29-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        /// <param name="canOnboard16BitMask">List of 11-bit filter/mask tuples on CAN 2 - on-board</param>
        /// <param name="canOnboard16BitList">
        ///     List of 11-bit filter/mask tuples on CAN 2 - on-board
        ///     <para>
        ///         List consists of multiple filter values, 11-bit IDs allowed to pass
        ///         List overrides one filter/mask
        ///         List must be enabled through '+StreamingMode Streaming,MaskModeForCanny,RemoveIdsCan1External,RemoveIdsCan2Onboard'
        ///     </para>
        /// </param>
        public CanFilter(bool streaming, List<uint> canExternal32BitMask, List<uint> canExternal32BitList,
            List<ushort> canExternal16BitMask, List<ushort> canExternal16BitList, List<uint> canOnboard32BitMask,
            List<uint> canOnboard32BitList, List<ushort> canOnboard16BitMask, List<ushort> canOnboard16BitList) : this(
            streaming, CanController.Can1External, canExternal32BitMask, canExternal32BitList, canExternal16BitMask,
            canExternal16BitList, canOnboard32BitMask, canOnboard32BitList, canOnboard16BitMask, canOnboard16BitList)
        {
        }

        #endregion

        #region Public methods

        /// <summary>
        ///     Serialize object
        /// </summary>
        /// <param name="filter">filter object</param>
        /// <returns>serialized object</returns>
        public static byte[] Serialize(CanFilter filter)
        {
            #region Local variables

            // Register budget per controller, counted in the units of CalculateTotal, not in list
            // entries.
            int maximumUsableRegisters = 56;

            // internal variables
            int[] sizes = new int[8];
            // One count byte per list is written after the status byte, so the header is always 1
            // + 8 = 9 bytes.
            int numberOfElements = sizes.Length;

            #endregion

            #region Check parameters for validity

            // get number of items within each list
            sizes[0] = filter.CanExternal32BitMask.Count;
            // The index order here fixes both the order of the count bytes and the order of the
            // payload below. Keep all three in step.
            sizes[1] = filter.CanExternal32BitList.Count;
            sizes[2] = filter.CanExternal16BitMask.Count;
            sizes[3] = filter.CanExternal16BitList.Count;

            sizes[4] = filter.CanOnboard32BitMask.Count;
            sizes[5] = filter.CanOnboard32BitList.Count;
            sizes[6] = filter.CanOnboard16BitMask.Count;
            sizes[7] = filter.CanOnboard16BitList.Count;

            // With streaming on, the lists at indexes 0, 2, 4 and 6 (the mask lists) must be
            // empty.
            if (filter.Streaming)
                if (sizes[0] > 0 || sizes[2] > 0 || sizes[4] > 0 || sizes[6] > 0)
                    throw new ArgumentException("Streaming does not support list mode.");

            // check if all mask registers contain even numbers of parameters
            if (HasRemainder(sizes[0]) || HasRemainder(sizes[2]) || HasRemainder(sizes[4]) || HasRemainder(sizes[6]))
                throw new ArgumentException("List configuration invalid.");

            // check if number of items per CAN controller exceed maximum number
            if (CalculateTotal(sizes[0] / 2, sizes[1], sizes[2] / 2, sizes[3]) > maximumUsableRegisters ||
                CalculateTotal(sizes[4] / 2, sizes[5], sizes[6] / 2, sizes[7]) > maximumUsableRegisters)
                throw new ArgumentException(string.Format("Number of usable filter registers per CAN controller is limited to {0}.", maximumUsableRegisters));

            // calculate register/list entires
            sizes[0] /= 2;
            // From here on, mask counts mean pairs while list counts still mean entries. Example:
            // 4 values in CanExternal16BitMask are sent as 2. Each count fits in a byte because
            // the 56-register limit caps it.
            sizes[2] /= 2;
            sizes[4] /= 2;
            sizes[6] /= 2;

            #endregion

            #region Serialize object

            // get flags
            byte status = 0;

            // Status bits: 0x40 rejects unknown IDs on-board, 0x20 rejects them external, 0x10
            // selects the on-board controller, 0x02 is mask mode and 0x01 is streaming.
            if (filter.RemoveIdsCan2Onboard)
                status |= 0x40;

            if (filter.RemoveIdsCan1External)
                status |= 0x20;

            // Any controller other than Can2Onboard leaves this bit clear.
            if (filter.Controller == CanController.Can2Onboard)
                status |= 0x10;

            if (filter.MaskModeForCanny)
                status |= 0x02;

            if (filter.Streaming)
                status |= 0x01;

            List<byte> serializedBytes = new List<byte>();

            serializedBytes.Add(status);

            // The counts after halving, as one byte each, in the order of sizes.
            for (int l = 0; l < numberOfElements; l++)
                serializedBytes.Add((byte) sizes[l]);

            // add user parameters
            foreach (uint option in filter.CanExternal32BitMask)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (uint option in filter.CanExternal32BitList)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (ushort option in filter.CanExternal16BitMask)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (ushort option in filter.CanExternal16BitList)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (uint option in filter.CanOnboard32BitMask)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (uint option in filter.CanOnboard32BitList)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (ushort option in filter.CanOnboard16BitMask)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            foreach (ushort option in filter.CanOnboard16BitList)
                serializedBytes.AddRange(BigEndianBitConverter.GetBytes(option));

            // Example: one 29-bit pair plus three 11-bit list IDs on external gives 9 header bytes
            // + 8 + 6 = 23 bytes.
            return serializedBytes.ToArray();

            #endregion
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gives every list a fresh empty instance, so no two filters share a list.
        /// </summary>
        private void DefaultConstructor()
        {
            CanExternal32BitMask = new List<uint>();
            CanExternal32BitList = new List<uint>();
            CanExternal16BitMask = new List<ushort>();
            CanExternal16BitList = new List<ushort>();

            CanOnboard32BitMask = new List<uint>();
            CanOnboard32BitList = new List<uint>();
            CanOnboard16BitMask = new List<ushort>();
            CanOnboard16BitList = new List<ushort>();
        }

        private static bool HasRemainder(int i)
        {
            // True for odd counts, which cannot form complete filter/mask pairs.
            return i % 2 != 0;
        }

        private static int CalculateTotal(int extendedMask, int extendedList, int standardMask, int standardList)
        {
            // Masks are counted in filter/mask pairs: a 29-bit pair costs 4, a 29-bit list entry 2,
            // an 11-bit pair 2, an 11-bit list entry 1. Example: 1 + 3 + 1 + 5 gives
            // 4 + 6 + 2 + 5 = 17 of 56.
            return (4 * extendedMask) + (2 * extendedList) + (2 * standardMask) + standardList;
        }

        #endregion
    }
}
