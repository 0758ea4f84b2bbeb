/*
 * Fixed ring of 512 preallocated 256-byte slots that copies messages in on Enqueue and out on
 * Dequeue without allocating. All fields are static, so every instance shares one queue, and
 * constructing another resets it.
 */
using System;
using System.Runtime.CompilerServices;
using Microsoft.SPOT;

namespace miniCPF
{
    public class ByteQueue
    {
        const int defaultCapacity = 512;
        const int defaultMessageLength = 256;

        static byte[][] buffer;
        static byte[] returnArray;


        static int head;
        static int tail;
        static int count;
        static int capacity;
        static int i;

        public ByteQueue() 
        {
            buffer = new byte[defaultCapacity][];
            i = 0;
            while(i < defaultCapacity) 
            {
                buffer[i] = new byte[defaultMessageLength];
                i++;
            }
            returnArray = new byte[defaultMessageLength];
            capacity = defaultCapacity;
            head = 0;
            tail = 0;
            count = 0;
        }

        public int Count {
          get { return count; }
        }

        public void Clear() 
        {
            count = 0;
            tail = head;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Enqueue(byte[] byteArray) 
        {
            if (count >= capacity)
                throw new InvalidOperationException("Queue is full");

            // The slot is zeroed first so a shorter message leaves zeros after it. A message
            // longer than 256 bytes makes Array.Copy throw.
            Array.Clear(buffer[head], 0, buffer[head].Length);
            Array.Copy(byteArray, buffer[head], byteArray.Length);           
            // head is where the next Enqueue writes and tail where the next Dequeue reads. With
            // capacity 512, index 511 wraps to 0.
            head = (head + 1) % capacity;
            count++;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public byte[] Dequeue() 
        {
            Array.Clear(returnArray, 0, returnArray.Length);

            if (count == 0)
            {
                throw new InvalidOperationException("Queue is empty");
            }
            
            // Dequeue always returns the same returnArray, so its contents hold only until the
            // next Dequeue.
            Array.Copy(buffer[tail], returnArray, buffer[tail].Length);
            tail = (tail + 1) % capacity;
            count--;
            return returnArray;
        }//end dequeue

    }// end class ByteQueue
}// end miniCPF namespace
