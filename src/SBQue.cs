/*
 * A fixed ring of 512 reusable StringBuilders in static storage: init must run first to allocate
 * the slots, Enqueue copies text into the slot at head, and Dequeue copies the slot at tail into
 * one shared builder.
 */
using System;
using System.Collections;
using System.Text;
using Microsoft.SPOT.Hardware;

namespace miniCPF
{
    public static class SBQue
    {
        private const int defaultCapacity = 512;
	    private const int defaultMessageLength = 256;
 
	    private static StringBuilder[] que = new StringBuilder[defaultCapacity];
        private static StringBuilder sbTemp = new StringBuilder(256);
        
        private static int i = 0;
	    private static int head = 0;
	    private static int tail = 0;
	    private static int count = 0;
	    private static int capacity = defaultCapacity;
        
	    public static void init()
	    {
            for (i = 0; i < defaultCapacity; i++)
                que[i] = new StringBuilder(defaultMessageLength);
	    }
	    /// <summary>
	    /// Throws once all 512 slots are used; otherwise the text is copied, so the caller may
	    /// reuse sbIn.
	    /// </summary>
	    public static void Enqueue(StringBuilder sbIn)
	    {
	        if (count >= capacity)
               throw new InvalidOperationException("Queue is full");
            que[head].Clear();   // Ensures that the same string isn't written twice.
            que[head].Append(sbIn);
            head = (head + 1)%capacity;
            count++;
        }
        /// <summary>
        /// Returns the same sbTemp on every call, so the next Dequeue replaces its text.
        /// </summary>
        public static StringBuilder Dequeue()
        {
            if (count == 0)
                throw new InvalidOperationException("Queue is empty");
            sbTemp.Clear();             // StringBuilder temp string that is returned to the calling routine.
            sbTemp.Append(que[tail]);
            tail = (tail + 1) % capacity;
            count--; 
           
            return sbTemp;
        }
	    public static int Count
	    {
		    get { return count; }
	    }
	    /// <summary>
	    /// Empties by moving tail to head; slot contents stay until reused.
	    /// </summary>
	    public static void Clear() 
	    { 
		    count = 0; 
		    tail = head;
	    }

    }
}
