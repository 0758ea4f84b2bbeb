/*
 * A fixed ring of 64 records, each with a callback delegate, a time stamp, a program state and a
 * 512-byte buffer allocated once in the constructor. Enqueue copies fields and bytes into the slot
 * at head; Dequeue returns the record at tail.
 */
using System;
using System.Collections;
using Microsoft.SPOT.Hardware;
using Microsoft.SPOT.IO;
using Microsoft.SPOT;

namespace miniCPF
{
    public class StructQueue
    {

        public delegate void qDelegate(qStruct inQStruct);

        public struct qStruct
        {
            public qDelegate qDel; //delegate to the calling function
            public DateTime timeStamp; 
            public Program.CPFStates state;
            public byte[] byteArray;
        }

        private const int qDepth = 64;
        public const int qRecordWidth = 512;
        
        private static qStruct[] queue;
        private static qStruct returnStruct;
        
        private static int head = 0;
        private static int tail = 0;
        private static int count = 0;

        /// <summary>
        /// Storage is static, so every new StructQueue replaces and empties the queue seen by all
        /// instances.
        /// </summary>
        public StructQueue()
        {
            queue = new qStruct[qDepth];
            head = 0;
            tail = 0;
            count = 0;
            for (int i = 0; i < qDepth; i++)
            {
                queue[i].byteArray = new byte[qRecordWidth];
            }
        }
        public int Count
        {
            get { return count; }
        }
        /// <summary>
        /// Moves tail to head without clearing any slot.
        /// </summary>
        public void Clear()
        {
            count = 0;
            tail = head;
        }
        public void Enqueue(qStruct inStruct)
        {
            if (count >= qDepth)
                throw new InvalidOperationException("Queue is full");
            queue[head].qDel = inStruct.qDel;
            queue[head].timeStamp = inStruct.timeStamp;
            queue[head].state = inStruct.state;
            // Copies inStruct.byteArray.Length bytes: an array longer than 512 makes Array.Copy
            // throw, and a shorter one leaves the slot's remaining bytes from earlier records.
            Array.Copy(inStruct.byteArray, queue[head].byteArray, inStruct.byteArray.Length);
            head = (head + 1) % qDepth;
            count++;
        }
        public qStruct Dequeue()
        {
            if (count == 0)
                throw new InvalidOperationException("Queue is empty");
            // The struct is copied, but byteArray still refers to the slot's buffer, which a later
            // Enqueue into that slot overwrites.
            returnStruct = queue[tail];
            tail = (tail + 1) % qDepth;
            count--;

            return returnStruct;
        }
        
    }
}
