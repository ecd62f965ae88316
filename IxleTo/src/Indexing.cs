namespace IxleTo
{
    public class Indexing
    {
        /// <summary>
        /// Searches for to_be_found within me and returns the zero-based index of the FIRST occurrence. 
        /// </summary>
        /// <param name="me">array to be searched</param>
        /// <param name="to_be_found">sub-array to be found</param>
        /// <param name="my_start_index">zero-based index of the where the search should start</param>
        /// <param name="my_count">number of bytes to be searched. This is by-reference parameter. The function may modify the value of this parameter !</param>
        /// <param name="to_be_found_start_index">zero-based index of the where to_be_found array starts</param>
        /// <param name="to_be_found_count">bytes count of to_be_found array</param>
        /// <returns>-1 if cannot find, zero-based index of the FIRST occurrence of to_be_found</returns>
        public static unsafe int IndexOf(byte[] me, byte[] to_be_found,
            int my_start_index, int my_count,
            int to_be_found_start_index, int to_be_found_count)
        {
            // Any null input, empty count or start index past the end gives -1 instead of an
            // exception.
            const int NOT_FOUND = -1; // better than C++ EOF, we're not in a stream context.
            if (me == null)
                return NOT_FOUND;
            if (me.Length <= my_start_index)
                return NOT_FOUND;
            if (my_count == 0)
                return NOT_FOUND;
            if (to_be_found == null)
                return NOT_FOUND;
            if (to_be_found.Length <= to_be_found_start_index)
                return NOT_FOUND;
            if (to_be_found_count == 0)
                return NOT_FOUND;

            // Counts that run past the end are clamped; e.g. length 10, start 8, count 5 becomes
            // count 2.
            if (my_start_index + my_count > me.Length)
                my_count = me.Length - my_start_index;
            if (to_be_found_start_index + to_be_found_count > to_be_found.Length)
                to_be_found_count = to_be_found.Length - to_be_found_start_index;
            if (my_count < to_be_found_count)
                return NOT_FOUND;
            // Same array and same start means an immediate match at that start.
            if (me == to_be_found && my_start_index == to_be_found_start_index && my_count >= to_be_found_count)
                return my_start_index;
            byte to_be_found_1st_byte = to_be_found[to_be_found_start_index];
            // it's 1 above others since we've already found it, at least at position to_be_found_start_index
            to_be_found_start_index++;
            to_be_found_count--;
            
            fixed (byte* pme = me, p_to_be_found = to_be_found)
            {
                byte* p = pme;
                byte* p_to_be_found_reconstructed = p_to_be_found + to_be_found_start_index; // we already know there's a match at the first position
                int i, j;
                int me_length = my_start_index + my_count;
                do
                {
                    // use loops to find the first byte match
                    for (i = my_start_index; i < me_length; i++)
                    {
                        if (pme[i] == to_be_found_1st_byte)
                            break;
                    }
                    if (i == me_length)
                    {// not found
                        return NOT_FOUND;
                    }
                    if (to_be_found_count == 0)
                    {// we have a tiny empty array to find...
                        return i;
                    }

                    my_start_index = i + 1;
                    my_count = me_length - my_start_index;
                    if (my_count < to_be_found_count)
                        return NOT_FOUND;
                    p = pme + i + 1;

                    for
                        (j = 0;
                         j < to_be_found_count;
                         j++) // assume i is the first byte of a match, now we need to complete checking.
                    {
                        if (p[j] != p_to_be_found_reconstructed[j])
                            break;
                    }
                    if (j == to_be_found_count)
                    {// found
                        return i;
                    }
                } while (my_count != to_be_found_count);
            } // fixed
            return NOT_FOUND;
        }


        /// <summary>
        /// Overload, search entire me.Lenth and to_be_found.Length 
        /// </summary>
        /// <param name="me">The me array</param>
        /// <param name="to_be_found">To be found.</param>
        /// <param name="my_start_index">My start index.</param>
        /// <param name="my_count">My count.</param>
        public static int IndexOf(byte[] me, byte[] to_be_found,
            int my_start_index, int my_count)
        {
            return IndexOf(me, to_be_found, my_start_index, my_count, 0, to_be_found.Length);
        }
    }
}
