internal partial class Module1
{
    /// <summary>
    /// Appends *p to the set, which keeps its buffer pointer at offset 0, element count at 4,
    /// capacity at 8 and a growth step at 12. When count equals capacity the buffer first grows by
    /// that step, and a failed grow returns 0 with the set unchanged. Otherwise the element goes to
    /// index count, count rises by one and 1 is returned.
    /// </summary>
    internal unsafe static int AppendUnit(PortNumberSet* set, ushort* p)
    {
        if (*(int*)((nint)set + 8) == *(int*)((nint)set + 4) && GrowBuffer(set, *(short*)((nint)set + 12)) == 0)
        {
            return 0;
        }
        // Elements are 2 bytes wide, so with count 3 the new value lands 6 bytes past the buffer
        // start.
        ushort* slot = (ushort*)(*(int*)((nint)set + 4) * 2 + *(int*)set);
        if (slot != null)
        {
            *slot = *p;
        }
        *(int*)((nint)set + 4) = *(int*)((nint)set + 4) + 1;
        return 1;
    }

    /// <summary>
    /// The address is buffer + n * 2 and n is not compared with the count, so callers must keep it
    /// below GetCount.
    /// </summary>
    internal unsafe static ushort* GetSlotAt(PortNumberSet* set, int n)
    {
        return (ushort*)(n * 2 + *(int*)set);
    }

    internal unsafe static int GetCount(PortNumberSet* set)
    {
        return *(int*)((nint)set + 4);
    }

    /// <summary>
    /// Frees the buffer through ReallocateMemory with size 0, then zeroes pointer, count and
    /// capacity so the set starts empty for the next AppendUnit.
    /// </summary>
    internal unsafe static void ResetBuffer(PortNumberSet* set)
    {
        nint countField = (nint)set + 4;
        uint buffer = (uint)(*(int*)set);
        if (0u != buffer)
        {
            ReallocateMemory((void*)buffer, 0u);
        }
        *(int*)set = 0;
        *(int*)countField = 0;
        *(int*)((nint)set + 8) = 0;
    }

    /// <summary>
    /// Same computation as GetSlotAt.
    /// </summary>
    internal unsafe static ushort* GetEntryAt(PortNumberSet* set, int n)
    {
        return (ushort*)(n * 2 + *(int*)set);
    }

    internal unsafe static int GrowBuffer(PortNumberSet* set, int nPositions)
    {
        // A zero step reports success without touching the buffer.
        if (nPositions == 0)
        {
            return 1;
        }
        // The addition binds before the shift, so the byte size is (capacity + nPositions) * 2:
        // capacity 4 with step 8 asks for 24 bytes, room for 12 elements.
        uint newSize = (uint)(*(int*)((nint)set + 8) + nPositions << 1);
        ushort* buffer = (ushort*)ReallocateMemory((void*)(*(int*)set), newSize);
        // realloc leaves the old block in place when it fails, so returning here keeps pointer and
        // capacity consistent with the existing data.
        if (buffer == null)
        {
            return 0;
        }
        *(int*)set = (int)buffer;
        *(int*)((nint)set + 8) = *(int*)((nint)set + 8) + nPositions;
        return 1;
    }

    /// <summary>
    /// The handle is read from the first word of the block before the block itself is freed; the
    /// reverse order would read freed memory.
    /// </summary>
    internal unsafe static void CloseFindHandle(void* fsFind)
    {
        FindClose(*(int*)fsFind);
        ReallocateMemory(fsFind, 0u);
    }

    /// <summary>
    /// Passes MoveFileA's result through unchanged (nonzero on success), unlike TryMoveFile, which
    /// maps it to 1 or 0.
    /// </summary>
    internal unsafe static int RenameFile(sbyte* path, sbyte* newPath)
    {
        return MoveFileA(path, newPath);
    }

    /// <summary>
    /// Returns 1 when the file was deleted and 0 otherwise; the Win32 error code is fetched but not
    /// returned, so callers only see success or failure.
    /// </summary>
    internal unsafe static int TryDeleteFile(sbyte* path)
    {
        if (DeleteFileA(path) != 0)
        {
            return 1;
        }
        GetLastError();
        return 0;
    }

    internal unsafe static int IsFile(sbyte* path)
    {
        int result;
        uint attributes = GetFileAttributesA(path);
        // GetFileAttributesA returns 0xFFFFFFFF when the path cannot be queried, and 0x10 is the
        // directory attribute bit, so a missing path and a directory both give 0.
        if (attributes != uint.MaxValue && (attributes & 0x10) == 0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// Same 1 or 0 convention as TryDeleteFile.
    /// </summary>
    internal unsafe static int TryCreateDirectory(sbyte* path)
    {
        if (CreateDirectoryA(path, 0) != 0)
        {
            return 1;
        }
        GetLastError();
        return 0;
    }

    /// <summary>
    /// Same 1 or 0 convention as TryDeleteFile.
    /// </summary>
    internal unsafe static int TryMoveFile(sbyte* path, sbyte* newPath)
    {
        if (MoveFileA(path, newPath) != 0)
        {
            return 1;
        }
        GetLastError();
        return 0;
    }

    /// <summary>
    /// Same 1 or 0 convention as TryDeleteFile.
    /// </summary>
    internal unsafe static int TryRemoveDirectory(sbyte* path)
    {
        if (RemoveDirectoryA(path) != 0)
        {
            return 1;
        }
        GetLastError();
        return 0;
    }

    internal unsafe static int IsDirectory(sbyte* path)
    {
        int result;
        uint attributes = GetFileAttributesA(path);
        // Mirror of IsFile: it needs a queryable path with the directory bit set, so a missing
        // path gives 0 from both checks.
        if (attributes != uint.MaxValue && (attributes & 0x10) != 0)
        {
            result = 1;
        }
        else
        {
            result = 0;
        }
        return result;
    }

    /// <summary>
    /// The OS handle sits at offset 4, with -1 as the closed marker; resetting it after closing
    /// makes a second CloseFile skip CloseHandle.
    /// </summary>
    internal unsafe static void CloseFile(File* file)
    {
        uint handle = (uint)(*(int*)((nint)file + 4));
        if (handle != uint.MaxValue)
        {
            CloseHandle(handle);
        }
        *(int*)((nint)file + 4) = -1;
    }

    /// <summary>
    /// Flushes the same handle that CloseFile releases, so it has to run while the handle is still
    /// open.
    /// </summary>
    internal unsafe static int FlushFile(File* file)
    {
        return FlushFileBuffers(*(int*)((nint)file + 4));
    }

    /// <summary>
    /// ConvertFromFileTime adds ik and OffsetFromEpoch subtracts it, so each undoes the other.
    /// </summary>
    internal static long ConvertFromFileTime(long ft)
    {
        return ik + ft;
    }

    /// <summary>
    /// FileTimeToMicroseconds undoes this: it subtracts il and divides by 10, so
    /// FileTimeToMicroseconds(ConvertToFileTime(t)) returns t. The division truncates toward zero
    /// when the difference is not a multiple of 10.
    /// </summary>
    internal static long ConvertToFileTime(long t)
    {
        return t * 10L + il;
    }

    /// <summary>
    /// realloc with a null pointer allocates fresh memory. A size of 0 returns null without
    /// allocating, so callers must check the result.
    /// </summary>
    internal unsafe static void* AllocateMemory(uint size)
    {
        return ReallocateMemory(null, size);
    }

    internal static long FileTimeToMicroseconds(long ft)
    {
        return (ft - il) / 10L;
    }

    internal static long OffsetFromEpoch(long ft)
    {
        return ft - ik;
    }

    internal static void NoOp()
    {
    }

    internal unsafe static void ReleaseTask(void* taskHandle)
    {
        CloseHandle(taskHandle);
    }

    /// <summary>
    /// ic chooses the time source: tf when it is zero, pb otherwise. WaitForEventWithTimeout makes
    /// the same choice, so its deadline uses this clock.
    /// </summary>
    internal static long GetCurrentTimestamp()
    {
        if (ic == 0)
        {
            return tf();
        }
        return pb();
    }

    internal static void SleepFor(uint dwMilliseconds)
    {
        Sleep(dwMilliseconds);
    }

    internal static uint GetTickCountMs()
    {
        return GetTickCount();
    }

    /// <summary>
    /// The allocation helpers here route through this function. Size 0 frees ptr (a null ptr is
    /// skipped) and returns null. Any other size goes to realloc, which allocates fresh memory when
    /// ptr is null and may move the block, so callers must use the returned pointer.
    /// </summary>
    internal unsafe static void* ReallocateMemory(void* ptr, uint size)
    {
        void* result = null;
        if (size == 0u)
        {
            if (ptr != null)
            {
                free(ptr);
            }
        }
        else
        {
            result = realloc(ptr, size);
        }
        return result;
    }

    /// <summary>
    /// Behaves as ReallocateMemory.
    /// </summary>
    internal unsafe static void* ReallocateMemoryAt(void* ptr, uint size, sbyte* location)
    {
        if (size == 0u)
        {
            if (ptr != null)
            {
                free(ptr);
            }
            return null;
        }
        return realloc(ptr, size);
    }

    /// <summary>
    /// Both event helpers pass the first word of the MtEvent to pk or pl, not the struct itself.
    /// </summary>
    internal unsafe static int IsEventSet(MtEvent* @event)
    {
        return pk(*(int*)@event);
    }

    internal unsafe static int ScheduleEventTimer(MtEvent* @event, long alarmTime, long periodInMcs)
    {
        return pl(*(int*)@event, alarmTime, periodInMcs);
    }

    /// <summary>
    /// The wait becomes an absolute deadline, now plus durationUs on the clock chosen by ic, before
    /// tp is called with the abort event.
    /// </summary>
    internal unsafe static int WaitForEventWithTimeout(uint durationUs, MtEvent* abortEvent)
    {
        long now;
        if (ic == 0)
        {
            now = tf();
        }
        else
        {
            now = pb();
        }
        return tp(durationUs + now, abortEvent);
    }

    /// <summary>
    /// Registers tt through _atexit_m so that it runs at exit.
    /// </summary>
    internal unsafe static void RegisterExitHandler()
    {
        _atexit_m(&tt);
    }

    /// <summary>
    /// Binary search over count 4-byte entries sorted ascending by unsigned value. It compares the
    /// pointer value stored at key, not the text it points to. It returns the index of an equal
    /// entry, or of the first larger entry when none is equal, and -1 when the key exceeds every
    /// entry; an empty array returns 0.
    /// </summary>
    internal unsafe static int FindIndexOfKey(sbyte** key, sbyte** pArray, int count)
    {
        if (count == 0)
        {
            return 0;
        }
        nint low = (nint)pArray;
        // high points at the last entry, not one past it, so both bounds are inclusive.
        nint high = count * 4 + (nint)pArray - 4;
        bool found = false;
        if ((nuint)(nint)pArray <= (nuint)high)
        {
            uint keyValue = (uint)(*(int*)key);
            do
            {
                // Splits the remaining span in whole entries: low at entry 0 and high at entry 2
                // put middle at entry 1.
                nint middle = ((high - low) >> 2) / 2 * 4 + low;
                uint middleValue = (uint)(*(int*)middle);
                if (keyValue > middleValue)
                {
                    // found means a larger-or-equal entry has already been seen, so once low has
                    // met middle nothing remains between them and the candidate at high stands.
                    if (low == middle && found)
                    {
                        break;
                    }
                    low = middle + 4;
                }
                else if (keyValue < middleValue)
                {
                    if (middle == high && found)
                    {
                        break;
                    }
                    // Middle holds a value above the key, so it becomes both the best candidate
                    // and the new upper bound.
                    high = middle;
                    found = true;
                }
                else
                {
                    // An equal entry at either bound is returned at once; otherwise high moves
                    // onto it and the search continues to the left.
                    if (low == middle || high == middle)
                    {
                        return (int)((middle - (nint)pArray) >> 2);
                    }
                    found = true;
                    high = middle;
                }
            }
            while ((nuint)low <= (nuint)high);
            // With entries 10, 20, 30, key 20 moves high to entry 1 and breaks there, giving 1.
            // Key 25 ends with high on entry 2, giving 2. Key 35 never sets found and gives -1.
            if (found)
            {
                return (int)((high - (nint)pArray) >> 2);
            }
        }
        return -1;
    }

    /// <summary>
    /// Copies the container's first word into the iterator; a null parent leaves the iterator as it
    /// was.
    /// </summary>
    internal unsafe static void AssignIteratorParent(std._Iterator_base12* iterator, std._Container_base12* _Parent)
    {
        if (_Parent != null)
        {
            *(int*)iterator = *(int*)_Parent;
        }
    }

    [System.Runtime.CompilerServices.SpecialName]
    internal unsafe static std.ElementWrapper* AssignFrom(std.ElementWrapper* target, std.ElementWrapper* source)
    {
        return target;
    }

    /// <summary>
    /// Stores the new block in the holder's first word; a size of 0 stores null, since
    /// ReallocateMemory returns null then.
    /// </summary>
    internal unsafe static msclr.interop.details.PointerHolder* AllocateBuffer(msclr.interop.details.PointerHolder* holder, uint _size)
    {
        *(int*)holder = (int)ReallocateMemory(null, _size);
        return holder;
    }

    /// <summary>
    /// Frees whatever the holder points at. After DetachBuffer that word is 0, and this call frees
    /// nothing.
    /// </summary>
    internal unsafe static void ReleaseBuffer(msclr.interop.details.PointerHolder* holder)
    {
        ReallocateMemory((void*)(*(int*)holder), 0u);
    }

    internal unsafe static sbyte* GetBufferPointer(msclr.interop.details.PointerHolder* holder)
    {
        return (sbyte*)(*(int*)holder);
    }

    /// <summary>
    /// Hands ownership to the caller: the holder's word is cleared so ReleaseBuffer no longer frees
    /// the returned block, which the caller must then free.
    /// </summary>
    internal unsafe static sbyte* DetachBuffer(msclr.interop.details.PointerHolder* holder)
    {
        int buffer = *(int*)holder;
        *(int*)holder = 0;
        return (sbyte*)buffer;
    }

    /// <summary>
    /// AllocateRaw and FreeRaw send raw allocation and freeing through ReallocateMemory with a null
    /// pointer or a size of 0.
    /// </summary>
    internal unsafe static void* AllocateRaw(uint _Size)
    {
        return ReallocateMemory(null, _Size);
    }

    internal unsafe static void FreeRaw(void* memory)
    {
        ReallocateMemory(memory, 0u);
    }

    /// <summary>
    /// Fills each setting that is still zero with a fixed default and leaves set values alone. Zero
    /// is the only unset marker, so a deliberately stored zero is replaced too. round(100.0) and
    /// round(20.0) give 100 and 20, which fit in a byte unchanged.
    /// </summary>
    internal unsafe static void ApplyAdvancedDefaults(UswRecalculateFlow* recalc, AdvancedSetup* advancedSetup)
    {
        if (*(byte*)((nint)(advancedSetup) + 89) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 89) = 6;
        }

        if (*(byte*)((nint)(advancedSetup) + 90) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 90) = (byte)((int)(uint)round(100.0) & 0xFF);
        }
        if (*(byte*)((nint)(advancedSetup) + 91) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 91) = 14;
        }

        if (*(byte*)((nint)(advancedSetup) + 92) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 92) = 30;
        }

        if (*(byte*)((nint)(advancedSetup) + 93) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 93) = 5;
        }
        if (*(short*)((nint)(advancedSetup) + 94) == 0)
        {
            *(short*)((nint)(advancedSetup) + 94) = -10;
        }

        if (*(short*)((nint)(advancedSetup) + 96) == 0)
        {
            *(short*)((nint)(advancedSetup) + 96) = 80;
        }
        if (*(byte*)((nint)(advancedSetup) + 98) == 0)
        {
            *(byte*)((nint)(advancedSetup) + 98) = (byte)((int)(uint)round(20.0) & 0xFF);
        }
    }

    /// <summary>
    /// Same zero-means-unset rule for three flow settings. A NaN in either float field compares
    /// unequal to 0f and is kept, while -0f equals 0f and is replaced.
    /// </summary>
    internal unsafe static void ApplyFlowSetupDefaults(UswRecalculateFlow* recalc, FlowSetup* flowSetup)
    {
        if (*(byte*)((nint)(flowSetup) + 1943) == 0)
        {
            *(byte*)((nint)(flowSetup) + 1943) = 5;
        }

        if (*(float*)((nint)(flowSetup) + 1944) == 0f)
        {
            *(float*)((nint)(flowSetup) + 1944) = 0.5f;
        }
        if (*(float*)((nint)(flowSetup) + 1948) == 0f)
        {
            *(float*)((nint)(flowSetup) + 1948) = 0.1f;
        }
    }

    internal unsafe static void ComputeFlowSubSample(UswRecalculateFlow* recalc, FlowSubSample* flowSubSample, FlowSample* flow, IQState* iqState, FlowSetup* flowSetup)
    {
        // The ratio from iqState is accepted only within [0.1, 0.333]; anything outside becomes
        // 0.1667. The comparisons widen to double and the bounds are the double values of 0.1f and
        // 0.333f, so a stored 0.1f or 0.333f passes.
        float* ratioField = (float*)((nint)flowSubSample + 2668);
        double ratio = *(float*)((nint)iqState + 48);
        // The _isnan test is needed because every comparison with NaN is false, so the range
        // checks alone would let NaN through.
        if (ratio < 0.10000000149011612 || ratio > 0.3330000042915344 || _isnan(ratio) != 0)
        {
            *ratioField = 0.1667f;
        }
        else
        {
            *ratioField = *(float*)((nint)iqState + 48);
        }
        *(float*)((nint)flow + 166) = *ratioField;
        double* direction = (double*)((nint)recalc + 24);
        // Setup types 1 and 2, or a zero flag at offset 2, give direction -1; every other case
        // gives +1.
        byte setupType = *(byte*)flowSetup;
        if (setupType != 1 && setupType != 2 && *(byte*)((nint)flowSetup + 2) != 0)
        {
            *direction = 1.0;
        }
        else
        {
            *direction = -1.0;
        }
        // The integer at offset 4 is in steps of 0.0001 and signed by direction. A value of 2500
        // with direction +1 gives 0.25, so recalc stores 0.25, 1.25 and -0.75 at offsets 0, 8 and
        // 16.
        double offset = *(int*)((nint)flowSetup + 4) * (*direction * 0.0001);
        *(double*)((nint)(recalc) + 0) = offset;
        *(double*)((nint)(recalc) + 8) = offset + 1.0;
        double lowerBound = *(double*)((nint)(recalc) + 0) - 1.0;
        *(double*)((nint)(recalc) + 0x10) = lowerBound;
        // When wi returns 0, the sub-sample gets 0, 0 and 1 instead of the three iqState values.
        if (wi(recalc, *(float*)((nint)iqState + 56), *(float*)((nint)iqState + 60), *(float*)((nint)iqState + 64), *(double*)((nint)(recalc) + 0), *(double*)((nint)(recalc) + 8), lowerBound) == 0)
        {
            *(float*)((nint)flowSubSample + 2688) = 0f;
            *(float*)((nint)flowSubSample + 2692) = 0f;
            *(float*)((nint)flowSubSample + 2696) = 1f;
        }
        else
        {
            *(float*)((nint)flowSubSample + 2688) = *(float*)((nint)iqState + 56);
            *(float*)((nint)flowSubSample + 2692) = *(float*)((nint)iqState + 60);
            *(float*)((nint)flowSubSample + 2696) = *(float*)((nint)iqState + 64);
        }
        double firstScale = *(float*)((nint)iqState + 76);
        double secondScale = *(float*)((nint)iqState + 80);
        // Both scale factors must lie in [0.5, 1.5] and be numbers. If either fails, both are
        // reset to 1, so a good value is never paired with a replaced one.
        if (firstScale < 0.5 || firstScale > 1.5 || secondScale < 0.5 || secondScale > 1.5 || _isnan(firstScale) != 0 || _isnan(secondScale) != 0)
        {
            *(float*)((nint)flowSubSample + 2716) = 1f;
            *(float*)((nint)flowSubSample + 2720) = 1f;
        }
        else
        {
            *(float*)((nint)flowSubSample + 2716) = *(float*)((nint)iqState + 76);
            *(float*)((nint)flowSubSample + 2720) = *(float*)((nint)iqState + 80);
        }
    }

    /// <summary>
    /// The mode byte at 1924 picks the three values: 1 copies one float to all three, 2 forces
    /// zeros, and any other value copies three doubles from iqState.
    /// </summary>
    internal unsafe static void SelectFlowSampleSource(UswRecalculateFlow* recalc, FlowSample* flowSample, FlowSetup* flowSetup, IQState* iqState)
    {
        switch (*(byte*)((nint)flowSetup + 1924))
        {
            case 1:
                *(double*)((nint)flowSample + 48) = *(float*)((nint)flowSetup + 1928);
                *(double*)((nint)flowSample + 56) = *(float*)((nint)flowSetup + 1928);
                *(double*)((nint)flowSample + 64) = *(float*)((nint)flowSetup + 1928);
                break;
            case 2:
                *(double*)((nint)flowSample + 48) = 0.0;
                *(double*)((nint)flowSample + 56) = 0.0;
                *(double*)((nint)flowSample + 64) = 0.0;
                break;
            default:
                *(double*)((nint)flowSample + 48) = *(double*)((nint)iqState + 24);
                *(double*)((nint)flowSample + 56) = *(double*)((nint)iqState + 32);
                *(double*)((nint)flowSample + 64) = *(double*)((nint)iqState + 40);
                break;
        }
    }

    /// <summary>
    /// Ray-casting test: each edge that straddles the horizontal line through the point and crosses
    /// it left of x flips the result, so an odd number of crossings returns 1. previous starts at
    /// the last vertex so the closing edge is included; 0 or fewer points return 0.
    /// </summary>
    internal unsafe static int IsPointInPolygon(UswRecalculateFlow* recalc, double x, double y, double* px, double* py, int points)
    {
        int inside = 0;
        int previous = points - 1;
        for (int current = 0; current < points; current++)
        {
            double currentY = py[current];
            double previousY = py[previous];
            // One end must be strictly below y and the other at or above it. A vertex lying on the
            // line is therefore counted for only one of its edges, and the two y values always
            // differ, so the division below has a nonzero divisor.
            if ((currentY < y && previousY >= y) || (previousY < y && currentY >= y))
            {
                double deltaX = (y - currentY) / (previousY - currentY) * (px[previous] - px[current]);
                // A NaN or very large offset is replaced by 0, so the crossing is judged at
                // px[current].
                if (_isnan(deltaX) != 0 || System.Math.Abs((int)deltaX) > 1990000000)
                {
                    deltaX = 0.0;
                }
                // With the square (0,0), (2,0), (2,2), (0,2) and the point (1,1), the edge from
                // (0,2) to (0,0) crosses at x 0, left of 1, and flips the result to 1. The edge at
                // x 2 lies to the right, so the result stays 1.
                if (px[current] + deltaX < x)
                {
                    inside = ((inside == 0) ? 1 : 0);
                }
            }
            previous = current;
        }
        return inside;
    }

    internal unsafe static int IsWithinCircle(UswRecalculateFlow* recalc, double Radius, double Y, double Z)
    {
        // The circle is centred at (0, Radius), so the pipe bottom is at Z = 0; the computed
        // distance is stored in recalc for later use.
        double distance = System.Math.Sqrt((Radius - Z) * (Radius - Z) + Y * Y);
        *(double*)((nint)(recalc) + 128) = distance;
        // A point exactly on the circle counts as inside: Radius 1, Y 0.6, Z 0.2 gives distance 1
        // and returns 1.
        if (distance > Radius)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Tests a point against an ellipse with half-height A along Z and half-width B along Y,
    /// centred at (0, A) so its bottom touches Z = 0. The point is inside when its distances to the
    /// two foci add up to no more than the major axis. Foci, major axis and distance sum are stored
    /// in recalc.
    /// </summary>
    internal unsafe static int CheckPipeSectionBounds(UswRecalculateFlow* recalc, double A, double B, double Y, double Z)
    {
        double focusY;
        double focusOffsetZ;
        double majorAxis;
        // A taller ellipse puts both foci on the centre line at heights A ± sqrt(A² - B²);
        // otherwise they sit at Y = ±sqrt(B² - A²) at height A. Equal A and B take the second
        // branch with both foci at the centre, giving a circle of radius A.
        if (A > B)
        {
            focusY = 0.0;
            focusOffsetZ = System.Math.Sqrt(A * A - B * B);
            majorAxis = A * 2.0;
        }
        else
        {
            focusY = System.Math.Sqrt(B * B - A * A);
            focusOffsetZ = 0.0;
            majorAxis = B * 2.0;
        }
        *(double*)((nint)(recalc) + 136) = focusY;
        *(double*)((nint)(recalc) + 144) = focusOffsetZ;
        *(double*)((nint)(recalc) + 152) = majorAxis;
        double firstFocusY = -focusY;
        *(double*)((nint)(recalc) + 168) = firstFocusY;
        *(double*)((nint)(recalc) + 176) = focusY;
        double firstFocusZ = A - focusOffsetZ;
        *(double*)((nint)(recalc) + 184) = firstFocusZ;
        double secondFocusZ = focusOffsetZ + A;
        *(double*)((nint)(recalc) + 192) = secondFocusZ;
        double secondDeltaZ = Z - secondFocusZ;
        double secondDeltaY = Y - focusY;
        double firstDeltaZ = Z - firstFocusZ;
        double firstDeltaY = Y - firstFocusY;
        double distanceSum = System.Math.Sqrt(firstDeltaY * firstDeltaY + firstDeltaZ * firstDeltaZ) + System.Math.Sqrt(secondDeltaY * secondDeltaY + secondDeltaZ * secondDeltaZ);
        *(double*)((nint)(recalc) + 160) = distanceSum;
        // With A 2 and B 1 the foci are at Z 0.268 and 3.732 and the major axis is 4. The bottom
        // point (0, 0) has distance sum 4, so boundary points count as inside.
        if (distanceSum > majorAxis)
        {
            return 0;
        }
        return 1;
    }

    /// <summary>
    /// Returns the height of the upper edge at horizontal offset Y for the ellipse
    /// CheckPipeSectionBounds uses. In both branches minorRadius works out to the smaller
    /// half-axis, so depthSquared equals A² (1 - Y²/B²), the squared half-height at Y, which is
    /// added to the centre height A.
    /// </summary>
    internal unsafe static double ComputeSectionDepth(UswRecalculateFlow* recalc, double A, double B, double Y)
    {
        double depthSquared;
        if (A > B)
        {
            double majorAxis = A * 2.0;
            double aSquared = A * A;
            double focalDistance = System.Math.Sqrt(aSquared - B * B) * 2.0;
            double minorRadius = System.Math.Sqrt(majorAxis * majorAxis - focalDistance * focalDistance) * 0.5;
            depthSquared = (1.0 - Y * Y / (minorRadius * minorRadius)) * aSquared;
        }
        else
        {
            double majorAxis = B * 2.0;
            double bSquared = B * B;
            double focalDistance = System.Math.Sqrt(bSquared - A * A) * 2.0;
            double minorRadius = System.Math.Sqrt(majorAxis * majorAxis - focalDistance * focalDistance) * 0.5;
            depthSquared = (1.0 - Y * Y / bSquared) * (minorRadius * minorRadius);
        }
        // When |Y| exceeds B the square turns negative, and the centre height A is returned
        // instead. For A 2, B 1, Y 0.6: 1 - 0.36 = 0.64, times 4 is 2.56, whose root 1.6 plus 2
        // gives 3.6.
        if (depthSquared < 0.0)
        {
            return A;
        }
        return System.Math.Sqrt(depthSquared) + A;
    }

    /// <summary>
    /// Trims the point count byte at offset 3 to the number of leading entries that pass the
    /// checks, stopping at the first bad entry, so later good entries are dropped too. Setup types
    /// other than 0 and 5 leave the count untouched.
    /// </summary>
    internal unsafe static void CountValidSamples(UswRecalculateFlow* recalc, FlowSetup* flowSetup)
    {
        int validCount = 0;
        byte* countField = (byte*)((nint)flowSetup + 3);
        byte count = *countField;
        switch (*(byte*)flowSetup)
        {
            case 0:
                {
                    if (0u < count)
                    {
                        // Type 0 reads two parallel int arrays, one at offset 12 (entry - 800) and
                        // one at 812. An entry is accepted while both magnitudes are at most
                        // 1990000000, for up to 200 entries.
                        for (FlowSetup* entry = (FlowSetup*)((nint)flowSetup + 812); validCount < 200 && System.Math.Abs(*(int*)((nint)entry - 800)) <= 1990000000 && System.Math.Abs(*(int*)entry) <= 1990000000; entry = (FlowSetup*)((nint)entry + 4))
                        {
                            validCount++;
                            if (validCount >= count)
                            {
                                break;
                            }
                        }
                    }
                    break;
                }
            case 5:
                {
                    if (0u < count)
                    {
                        // Type 5 adds a third array at 1212 and also requires its value to be at
                        // least the one at 812, for up to 100 entries.
                        for (FlowSetup* entry = (FlowSetup*)((nint)flowSetup + 1212); validCount < 100 && System.Math.Abs(*(int*)((nint)entry - 1200)) <= 1990000000 && System.Math.Abs(*(int*)((nint)entry - 400)) <= 1990000000 && System.Math.Abs(*(int*)entry) <= 1990000000 && *(int*)entry >= *(int*)((nint)entry - 400); entry = (FlowSetup*)((nint)entry + 4))
                        {
                            validCount++;
                            if (validCount >= count)
                            {
                                break;
                            }
                        }
                    }
                    break;
                }
            default:
                return;
        }
        // A count of 5 whose third entry is out of range leaves validCount at 2, so the byte
        // becomes 2. A count of 0 skips the loop and stays 0.
        if (validCount != count)
        {
            *countField = (byte)validCount;
        }
    }

    /// <summary>
    /// Adds blanking, instrument offset and numberOfCells + 1 cell sizes: 3 cells with blanking
    /// 0.1, offset 0.05 and cell size 0.02 give 0.23.
    /// </summary>
    internal unsafe static double ComputeCellDistance(UswRecalculateFlow* recalc, int numberOfCells, double blankingDistance, double cellSize, double InstrumentY)
    {
        return blankingDistance + InstrumentY + cellSize + (double)numberOfCells * cellSize;
    }

    /// <summary>
    /// Converts the scaled-integer point table into doubles. It first trims the count through
    /// CountValidSamples, then fills ChannelY and ChannelZ for each point and sets both instrument
    /// values, returning the point count. Fewer than three points return 0 and write no output.
    /// </summary>
    internal unsafe static ushort ComputeChannelCoordinates(UswRecalculateFlow* recalc, FlowSetup* flowSetup, double* ChannelY, double* ChannelZ, double* InstrumentY, double* InstrumentZ)
    {
        double zero = 0.0;
        CountValidSamples(recalc, flowSetup);
        if (*(byte*)((nint)flowSetup + 3) < 3u)
        {
            return 0;
        }
        double direction = 1.0;
        // Y values flip sign when the flag at offset 2 is zero and the mode byte at 1953 is below
        // 2; Z values never flip.
        if (*(byte*)((nint)flowSetup + 2) == 0 && *(byte*)((nint)flowSetup + 1953) < 2u)
        {
            direction = -1.0;
        }
        int index = 0;
        if (0u < *(byte*)((nint)flowSetup + 3))
        {
            double yScale = direction * 0.0001;
            double* zOut = ChannelZ;
            FlowSetup* entry = (FlowSetup*)((nint)flowSetup + 812);
            // One pointer walks both output arrays: the Y value is written at zOut plus the byte
            // distance between them, so ChannelY[i] and ChannelZ[i] fill in the same pass. A raw Y
            // of 12500 with direction -1 becomes -1.25.
            int yOffset = (int)((nint)ChannelY - (nint)ChannelZ);
            do
            {
                *(double*)((nint)zOut + (nint)yOffset) = (double)((int)(*(int*)((nint)(entry) - 800))) * yScale;
                *(double*)((nint)(zOut) + 0) = (double)((int)(*(int*)((nint)(entry) + 0))) * 0.0001;
                index++;
                entry = (FlowSetup*)((nint)entry + 4);
                zOut = (double*)((nint)zOut + 8);
            }
            while (index < *(byte*)((nint)flowSetup + 3));
        }
        int instrumentY = *(int*)((nint)flowSetup + 4);
        // An instrument value beyond 1990000000 in magnitude is stored as NaN (0.0 / 0.0) rather
        // than scaled.
        if (System.Math.Abs(instrumentY) <= 1990000000)
        {
            *InstrumentY = direction * 0.0001 * (double)instrumentY;
        }
        else
        {
            *InstrumentY = zero / 0.0;
        }
        int instrumentZ = *(int*)((nint)flowSetup + 8);
        if (System.Math.Abs(instrumentZ) <= 1990000000)
        {
            *InstrumentZ = (double)instrumentZ * 0.0001;
        }
        else
        {
            *InstrumentZ = zero / 0.0;
        }
        return *(byte*)((nint)flowSetup + 3);
    }

    /// <summary>
    /// Same conversion as ComputeChannelCoordinates, with a third output read from the array at
    /// offset 1212 (entry + 400) into PipeTopZ. Here only the flag at offset 2 sets the Y sign; the
    /// mode byte is not checked.
    /// </summary>
    internal unsafe static ushort ComputePipeCoordinates(UswRecalculateFlow* recalc, FlowSetup* flowSetup, double* ChannelY, double* PipeBottomZ, double* PipeTopZ, double* InstrumentY, double* InstrumentZ)
    {
        double zero = 0.0;
        CountValidSamples(recalc, flowSetup);
        if (*(byte*)((nint)flowSetup + 3) < 3u)
        {
            return 0;
        }
        double direction = 1.0;
        if (*(byte*)((nint)flowSetup + 2) == 0)
        {
            direction = -1.0;
        }
        int index = 0;
        if (0u < *(byte*)((nint)flowSetup + 3))
        {
            double yScale = direction * 0.0001;
            double* bottomOut = PipeBottomZ;
            FlowSetup* entry = (FlowSetup*)((nint)flowSetup + 812);
            int yOffset = (int)((nint)ChannelY - (nint)PipeBottomZ);
            // ChannelY and PipeTopZ are reached by byte distance from PipeBottomZ, so all three
            // arrays must hold at least the returned count of doubles.
            int topOffset = (int)((nint)PipeTopZ - (nint)PipeBottomZ);
            do
            {
                *(double*)((nint)bottomOut + (nint)yOffset) = (double)((int)(*(int*)((nint)(entry) - 800))) * yScale;
                *(double*)((nint)(bottomOut) + 0) = (double)((int)(*(int*)((nint)(entry) + 0))) * 0.0001;
                *(double*)((nint)bottomOut + (nint)topOffset) = (double)((int)(*(int*)((nint)(entry) + 400))) * 0.0001;
                index++;
                entry = (FlowSetup*)((nint)entry + 4);
                bottomOut = (double*)((nint)bottomOut + 8);
            }
            while (index < *(byte*)((nint)flowSetup + 3));
        }
        int instrumentY = *(int*)((nint)flowSetup + 4);
        if (System.Math.Abs(instrumentY) <= 1990000000)
        {
            *InstrumentY = direction * 0.0001 * (double)instrumentY;
        }
        else
        {
            *InstrumentY = zero / 0.0;
        }
        int instrumentZ = *(int*)((nint)flowSetup + 8);
        if (System.Math.Abs(instrumentZ) <= 1990000000)
        {
            *InstrumentZ = (double)instrumentZ * 0.0001;
        }
        else
        {
            *InstrumentZ = zero / 0.0;
        }
        return *(byte*)((nint)flowSetup + 3);
    }

    /// <summary>
    /// The interval at offset 202 divides the filter constant, with 10 used when it is zero. The
    /// truncated quotient is clamped to [3, 20]: 60 with interval 4 gives 15, 300 with interval 0
    /// gives 30 and is cut to 20, and 5 with interval 4 gives 1 and is raised to 3.
    /// </summary>
    internal unsafe static int ComputeFilterWindow(UswRecalculateFlow* recalc, IQSetup* iqSetup, int FilterConstantInSeconds)
    {
        int result;
        ushort interval = *(ushort*)((nint)(iqSetup) + 202);
        if (interval > 0)
        {
            result = FilterConstantInSeconds / interval;
        }
        else
        {
            result = FilterConstantInSeconds / 10;
        }
        if (result < 3)
        {
            result = 3;
        }
        else
        {
            int clamped;
            if (result <= 20)
            {
                clamped = result;
            }
            else
            {
                clamped = 20;
            }
            result = clamped;
        }
        return result;
    }

    /// <summary>
    /// Accepts setup types 2 through 5, the same range ResolveFlowVelocity tests with an unsigned
    /// subtraction.
    /// </summary>
    internal unsafe static int IsSupportedSetupType(UswRecalculateFlow* recalc, FlowSetup* flowSetup)
    {
        int result;
        switch (*(byte*)flowSetup)
        {
            case 2:
            case 3:
            case 4:
            case 5:
                result = 1;
                break;
            default:
                result = 0;
                break;
        }
        return result;
    }

    /// <summary>
    /// Fills the depth at flow+12 and then the level at flow+20. Depth comes from a measured or a
    /// setup value, level is built from depth and instrument height, and a level just above the
    /// limit is finally snapped down onto it.
    /// </summary>
    internal unsafe static void ResolveFlowVelocity(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup, AdvancedSetup* advancedSetup)
    {
        double zero = 0.0;
        double* depthUsed = (double*)((nint)flow + 12);
        double* level = (double*)((nint)flow + 20);
        // With mode 1 and the byte at 176 set, the measured depth at 134 is used only when it is a
        // number and the byte at 174 exceeds the threshold at advancedSetup offset 23. Otherwise
        // the scaled setup value at offset 8 is used.
        if (*(byte*)((nint)flow + 176) > 0u && *(byte*)((nint)flowSetup + 1953) == 1)
        {
            if (_isnan(*(double*)((nint)flow + 134)) == 0 && *(byte*)((nint)flow + 174) > *(byte*)((nint)advancedSetup + 23))
            {
                *depthUsed = *(double*)((nint)flow + 134);
            }
            else
            {
                *depthUsed = (double)((int)(*(int*)((nint)(flowSetup) + 8))) * 0.0001;
            }
        }
        // Subtracting 2 as unsigned maps types 2..5 to 0..3 and wraps types 0 and 1 to large
        // values, so one comparison checks the range. For those types, outside mode 1 and with the
        // byte at 187 equal to 1, depth becomes the limit at 1960 minus the instrument height,
        // both scaled.
        if ((uint)(*(byte*)flowSetup - 2) <= 3u && *(byte*)((nint)flowSetup + 1953) != 1 && *(byte*)((nint)flow + 187) == 1)
        {
            *depthUsed = (double)((int)(*(int*)((nint)(flowSetup) + 1960))) * 0.0001 - (double)((int)(*(int*)((nint)(flowSetup) + 8))) * 0.0001;
        }
        int instrumentZ = *(int*)((nint)flowSetup + 8);
        // Level is NaN when depth is NaN or the instrument height is out of range.
        if (_isnan(*depthUsed) == 0 && System.Math.Abs(instrumentZ) <= 1990000000)
        {
            byte levelMode = *(byte*)((nint)flowSetup + 1953);
            if (levelMode != 1)
            {
                // Mode 2 or above with type 7 takes depth directly as the level. Other modes
                // except 1 add the instrument height: a height of 5000 and a depth of 0.3 give
                // 0.8.
                if (levelMode >= 2u && *(byte*)flowSetup == 7)
                {
                    *level = *depthUsed;
                }
                else
                {
                    *level = (double)instrumentZ * 0.0001 + *depthUsed;
                }
            }
            else if (*(byte*)((nint)flowSetup + 1940) == 1)
            {
                *level = (double)((int)(*(int*)((nint)(flowSetup) + 1960))) * 0.0001;
            }
            else
            {
                *level = zero / 0.0;
            }
        }
        else
        {
            *level = zero / 0.0;
        }
        if (~_isnan(*level) != 0 && *(byte*)((nint)flowSetup + 1940) == 1 && (uint)(*(byte*)flowSetup - 2) <= 3u)
        {
            // The limit is also kept in recalc at 5152. A level less than 0.05 above it is
            // clamped, so a limit of 1.2 turns 1.23 into 1.2 while 1.26 stays; a NaN level fails
            // both comparisons and is left as is.
            double limit = (double)((int)(*(int*)((nint)(flowSetup) + 1960))) * 0.0001;
            *(double*)((nint)recalc + 5152) = limit;
            double currentLevel = *level;
            if (currentLevel > limit && currentLevel < limit + 0.05)
            {
                *level = limit;
            }
        }
    }

    /// <summary>
    /// Returns 0 only when the level at flow+20 is a number, the flag at 1940 is nonzero and the
    /// level exceeds the scaled limit at 1960; a NaN level or a cleared flag returns 1. This flag
    /// test accepts any nonzero value, where ResolveFlowVelocity requires exactly 1.
    /// </summary>
    internal unsafe static int ValidateFlowLimit(UswRecalculateFlow* recalc, FlowSample* flow, FlowSetup* flowSetup)
    {
        if (_isnan(*(double*)((nint)flow + 20)) == 0 && *(byte*)((nint)flowSetup + 1940) != 0)
        {
            if (*(double*)((nint)flow + 20) > (double)((int)(*(int*)((nint)(flowSetup) + 1960))) * 0.0001)
            {
                return 0;
            }
            return 1;
        }
        return 1;
    }

    /// <summary>
    /// Beam velocities are scaled by 0.001 for the range check, so a raw magnitude above 10000
    /// rejects. Modes below 2 need both beams in range, mode 2 only beam 1 and mode 4 only beam 2.
    /// </summary>
    internal unsafe static short ComputeCenterVelocity(UswRecalculateFlow* recalc, short centerBeam1vel, short centerBeam2vel, int xy)
    {
        if ((xy < 2) && ((System.Math.Abs((int)centerBeam1vel) * 0.001 > 10.0) || System.Math.Abs((int)centerBeam2vel) * 0.001 > 10.0))
        {
            return 0;
        }

        if (xy == 2 && System.Math.Abs((int)centerBeam1vel) * 0.001 > 10.0)
        {
            return 0;
        }
        else if (xy == 4 && System.Math.Abs((int)centerBeam2vel) * 0.001 > 10.0)
        {
            return 0;
        }
        else if (xy == 0)
        {
            // Modes 0 and 1 weight each beam with its own coefficient from recalc and halve the
            // sum. Weights 1.0 and 0.8 with beams 1000 and 500 give (1000 + 400) / 2 = 700. Mode
            // 3, negative modes and modes above 4 return 0.
            return (short)(int)round((*(double*)((nint)(recalc) + 14608) * (double)((int)centerBeam1vel) + *(double*)((nint)(recalc) + 14616) * (double)((int)centerBeam2vel)) * 0.5);
        }
        else if (xy == 1)
        {
            return (short)(int)round((*(double*)((nint)(recalc) + 14672) * (double)((int)centerBeam1vel) + *(double*)((nint)(recalc) + 14680) * (double)((int)centerBeam2vel)) * 0.5);
        }
        else if (xy == 2)
        {
            // Modes 2 and 4 use a single beam with the same coefficient that mode 0 applies to it.
            return (short)(int)round(*(double*)((nint)(recalc) + 14608) * (double)((int)centerBeam1vel));
        }
        else if (xy == 3)
        {
            return 0;
        }
        else if (xy == 4)
        {
            return (short)(int)round(*(double*)((nint)(recalc) + 14616) * (double)((int)centerBeam2vel));
        }
        else
        {
            return 0;
        }
    }
}
