/*
 * Low-level helpers over raw structs addressed by byte offset: a byte ring buffer, a locked
 * variant with two event handles, a pipe made of two locked buffers, growable arrays of fixed-size
 * records, byte-string utilities, a matrix and a least-squares fit. All pointers inside these
 * structs are stored as 32-bit ints, and memory is obtained, resized and freed through
 * ReallocateMemory, with a size of zero used to free. A ring buffer's layout is start at offset 0,
 * read pointer at 4, write pointer at 8 and end at 12. A locked buffer adds a critical section at
 * 16 that guards those pointers, an overwrite flag at 40, event handles at 44 and 48, and a wait
 * condition from 52 to 60. Callers must allocate or attach storage before using the space and
 * count queries, because those queries only do pointer arithmetic on the stored fields.
 */
using System;

internal partial class Module1
{
    /// <summary>
    /// Moves the read pointer forward and wraps it back to start once it reaches or passes end;
    /// nMove must not exceed the contiguous run, or data past end is skipped instead of wrapped.
    /// </summary>
    internal unsafe static void AdvanceRead(CircularBuffer* a, uint nMove)
	{
		*(int*)((nint)a + 4) = *(int*)((nint)a + 4) + (int)nMove;
		if ((uint)(*(int*)((nint)a + 4)) >= (uint)(*(int*)((nint)a + 12)))
		{
			*(int*)((nint)a + 4) = *(int*)a;
		}
	}

	/// <summary>
	/// Same wrap rule as AdvanceRead, applied to the write pointer at offset 8.
	/// </summary>
	internal unsafe static void AdvanceWrite(CircularBuffer* a, uint nMove)
	{
		*(int*)((nint)a + 8) = *(int*)((nint)a + 8) + (int)nMove;
		if ((uint)(*(int*)((nint)a + 8)) >= (uint)(*(int*)((nint)a + 12)))
		{
			*(int*)((nint)a + 8) = *(int*)a;
		}
	}

	/// <summary>
	/// Zeroes start, read, write and end without freeing, so any memory the buffer held is no
	/// longer referenced by it.
	/// </summary>
	internal unsafe static CircularBuffer* ResetBuffer(CircularBuffer* a)
	{
		*(int*)a = 0;
		*(int*)((nint)a + 4) = 0;
		*(int*)((nint)a + 8) = 0;
		*(int*)((nint)a + 12) = 0;
		return a;
	}

	internal unsafe static void FreeBuffer(CircularBuffer* a)
	{
		Module1.AllocateBuffer(a, 0u);
	}

	/// <summary>
	/// Points all pointers at caller-owned memory; a zero size sets end to start + 1 so that end
	/// never equals start, the same as AllocateBuffer does.
	/// </summary>
	internal unsafe static void AttachBuffer(CircularBuffer* a, byte* buf, uint nSize)
	{
		*(int*)a = (int)buf;
		*(int*)((nint)a + 8) = (int)buf;
		*(int*)((nint)a + 4) = (int)buf;
		int num = (int)((int)nSize + (nint)buf);
		*(int*)((nint)a + 12) = num;
		if (nSize == 0u)
		{
			*(int*)((nint)a + 12) = num + 1;
		}
	}

	/// <summary>
	/// One extra byte is reserved so a full buffer keeps read != write: asking for 10 allocates 11,
	/// and an empty buffer then reports 11 - 1 = 10 writable bytes.
	/// </summary>
	internal unsafe static int AllocateBuffer(CircularBuffer* a, uint nSize)
	{
		if (nSize != 0u)
		{
			nSize += 1u;
		}
		// Resizing with the old start as input also discards any unread data, because read and
		// write are reset to the new start below.
		void* ptr = Module1.ReallocateMemory((void*)(*(int*)a), nSize);
		*(int*)a = (int)ptr;
		*(int*)((nint)a + 8) = (int)ptr;
		*(int*)((nint)a + 4) = (int)ptr;
		int num = (int)((int)nSize + (nint)ptr);
		*(int*)((nint)a + 12) = num;
		if (nSize == 0u)
		{
			*(int*)((nint)a + 12) = num + 1;
		}
		// Returns 0 only when a nonzero request yields a null block; freeing (size 0) always
		// reports 1.
		return ((ptr == null) && (nSize != 0u)) ? 0 : 1;
	}

	/// <summary>
	/// Contiguous bytes that can be written at the write pointer before it must wrap. When write is
	/// at or past read, the run goes to end, less one byte if read sits at start so the wrap cannot
	/// land on read; otherwise it stops one byte before read.
	/// </summary>
	internal unsafe static uint GetFreeSpace(CircularBuffer* a)
	{
		uint num = (uint)(*(int*)((nint)a + 8));
		uint num2 = (uint)(*(int*)((nint)a + 4));
		if (num >= num2)
		{
			int num3;
			if ((int)num2 == *(int*)a)
			{
				num3 = *(int*)((nint)a + 12) - (int)num - 1;
			}
			else
			{
				num3 = *(int*)((nint)a + 12) - (int)num;
			}
			return (uint)num3;
		}
		return num2 - num - 1u;
	}

	/// <summary>
	/// Total writable bytes across the wrap, always keeping one byte free: with capacity 11, read
	/// at offset 3 and write at offset 8, num = -5 and the result is -5 + 11 - 1 = 5.
	/// </summary>
	internal unsafe static uint GetWritableSpace(CircularBuffer* a)
	{
		int num = *(int*)((nint)a + 4) - *(int*)((nint)a + 8);
		if (num > 0)
		{
			return (uint)(num - 1);
		}
		return (uint)(num + (*(int*)((nint)a + 12) - *(int*)a) - 1);
	}

	/// <summary>
	/// Contiguous readable bytes from the read pointer, up to write or, when data wraps, up to end;
	/// used together with AdvanceRead for reads in one or two pieces.
	/// </summary>
	internal unsafe static uint GetPendingBytes(CircularBuffer* a)
	{
		uint result = (uint)(*(int*)((nint)a + 8));
		if (result >= (uint)(*(int*)((nint)a + 4)))
		{
			return result - (uint)(*(int*)((nint)a + 4));
		}
		return (uint)(*(int*)((nint)a + 12)) - (uint)(*(int*)((nint)a + 4));
	}

	/// <summary>
	/// Total unread bytes across the wrap: with capacity 11, read at offset 8 and write at offset
	/// 3, num = -5 and the result is 11 - 5 = 6.
	/// </summary>
	internal unsafe static uint GetDataCount(CircularBuffer* a)
	{
		int num = *(int*)((nint)a + 8) - *(int*)((nint)a + 4);
		if (num >= 0)
		{
			return (uint)num;
		}
		return (uint)(*(int*)((nint)a + 12) - *(int*)a + num);
	}

	internal unsafe static void* MemRealloc(void* ptr, uint size)
	{
		return Module1.ReallocateMemory(ptr, size);
	}

	internal unsafe static void ResetPointers(CircularBuffer* a)
	{
		int num = *(int*)a;
		*(int*)((nint)a + 8) = num;
		*(int*)((nint)a + 4) = num;
	}

	/// <summary>
	/// Counts under the buffer's critical section so the read and write pointers are read as a
	/// consistent pair.
	/// </summary>
	internal unsafe static uint GetLockedDataCount(CircularBufferEx* a)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)((nint)a + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		uint result = Module1.GetDataCount((CircularBuffer*)a);
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		return result;
	}

	internal unsafe static int WaitForData(CircularBufferEx* a, uint timeoutInMs)
	{
		// Returns 1 only when WaitForSingleObject returns 0 for the handle at offset 48; a timeout
		// or a failed wait both give 0.
		return (0u == WaitForSingleObject(*(int*)((nint)a + 48), timeoutInMs)) ? 1 : 0;
	}

	/// <summary>
	/// Under the lock, reallocates the buffer (dropping its contents), resets the handle at 44, and
	/// sets the handle at 48 for a nonzero size or resets it for size 0.
	/// </summary>
	internal unsafe static void CommitWrite(CircularBufferEx* a, uint nSize)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)((nint)a + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		Module1.AllocateBuffer((CircularBuffer*)a, nSize);
		if (ResetEvent(*(int*)((nint)a + 44)) == 0)
		{
			GetLastError();
		}
		if (nSize != 0u)
		{
			if (SetEvent(*(int*)((nint)a + 48)) == 0)
			{
				uint lastError = GetLastError();
			}
		}
		else if (ResetEvent(*(int*)((nint)a + 48)) == 0)
		{
			GetLastError();
		}
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
	}

	/// <summary>
	/// Under the lock, empties the buffer by moving both pointers to start without freeing memory.
	/// The handle at 48 is reset only when start equals end, which after AttachBuffer or
	/// AllocateBuffer happens only if ResetBuffer zeroed the struct.
	/// </summary>
	internal unsafe static void ResetBufferEvents(CircularBufferEx* a)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)((nint)a + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		int num = *(int*)a;
		*(int*)((nint)a + 8) = num;
		*(int*)((nint)a + 4) = num;
		if (ResetEvent(*(int*)((nint)a + 44)) == 0)
		{
			GetLastError();
		}
		if (*(int*)a == *(int*)((nint)a + 12))
		{
			if (ResetEvent(*(int*)((nint)a + 48)) == 0)
			{
				GetLastError();
			}
		}
		else if (SetEvent(*(int*)((nint)a + 48)) == 0)
		{
			uint lastError = GetLastError();
		}
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
	}

	/// <summary>
	/// Stores the event pointer, byte count and character at offsets 52, 56 and 60 under the lock;
	/// only this storing is done here.
	/// </summary>
	internal unsafe static void SetWaitCondition(CircularBufferEx* a, MtEvent* pEvent, uint nBytesToWaitFor, ushort characterToWaitFor)
	{
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)a + 16));
		*(int*)((nint)a + 52) = (int)pEvent;
		*(int*)((nint)a + 56) = (int)nBytesToWaitFor;
		*(ushort*)((nint)a + 60) = characterToWaitFor;
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)a + 16));
	}

	internal unsafe static void SignalEvent(MtEvent* a)
	{
		if (SetEvent(*(int*)a) == 0)
		{
			uint lastError = GetLastError();
		}
	}

	internal unsafe static void ClearEventSignal(MtEvent* a)
	{
		if (ResetEvent(*(int*)a) == 0)
		{
			GetLastError();
		}
	}

	internal unsafe static int WaitOnEvent(MtEvent* a, uint wTimeoutInMs)
	{
		return (0u == WaitForSingleObject(*(int*)a, wTimeoutInMs)) ? 1 : 0;
	}

	internal unsafe static void ExitLock(MtCriticalSection* a)
	{
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)a);
	}

	internal unsafe static void EnterLock(MtCriticalSection* a)
	{
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)a);
	}

	/// <summary>
	/// Returns null for a null input; otherwise measures the string and copies it, terminator
	/// included, into a new block of length + 1 bytes.
	/// </summary>
	internal unsafe static sbyte* StrDup(sbyte* psz)
	{
		if (psz == null)
		{
			return null;
		}
		sbyte* ptr = psz;
		if (*psz != 0)
		{
			do
			{
				ptr = (sbyte*)((nint)ptr + 1);
			}
			while (*ptr != 0);
		}
		uint num = (uint)((int)((nint)ptr - (nint)psz));
		sbyte* ptr3 = (sbyte*)Module1.ReallocateMemory(null, num + 1u);
		sbyte* ptr2 = psz;
		// The copy loop writes through the distance between the two blocks, so a single pointer
		// walks both source and destination.
		int num2 = (int)((nint)ptr3 - (nint)psz);
		sbyte c;
		do
		{
			c = *ptr2;
			*(sbyte*)(num2 + (nint)ptr2) = c;
			ptr2 = (sbyte*)((nint)ptr2 + 1);
		}
		while (c != 0);
		return ptr3;
	}

	/// <summary>
	/// Case-insensitive compare for ASCII only: (uint)(c - 65) &lt;= 25 picks A–Z in one test, and
	/// adding 32 lowercases it. Bytes are read unsigned. The same pointer, both null included,
	/// gives 0; a null dst gives -1 and a null src gives 1.
	/// </summary>
	internal unsafe static int Stricmp(sbyte* dst, sbyte* src)
	{
		if ((nint)dst == (nint)src)
		{
			return 0;
		}
		if (dst == null)
		{
			return -1;
		}
		if (src == null)
		{
			return 1;
		}
        int a;
        int num2;
		do
		{
			a = (byte)(*dst);
			int num3 = a - 65;
			dst = (sbyte*)((nint)dst + 1);
			if ((uint)num3 <= 25u)
			{
				a += 32;
			}
			num2 = (byte)(*src);
			int num4 = num2 - 65;
			src = (sbyte*)((nint)src + 1);
			if ((uint)num4 <= 25u)
			{
				num2 += 32;
			}
		}
		while (a != 0 && a == num2);
		return a - num2;
	}

	/// <summary>
	/// Like Stricmp but stops after count characters; a count of 0 returns 0 before either pointer
	/// is checked for null.
	/// </summary>
	internal unsafe static int Strnicmp(sbyte* first, sbyte* last, uint count)
	{
		if ((nint)first == (nint)last || count == 0u)
		{
			return 0;
		}
		if (first == null)
		{
			return -1;
		}
		if (last == null)
		{
			return 1;
		}
        int a;
        int num2;
		do
		{
			a = (byte)(*first);
			int num3 = a - 65;
			first = (sbyte*)((nint)first + 1);
			if ((uint)num3 <= 25u)
			{
				a += 32;
			}
			num2 = (byte)(*last);
			int num4 = num2 - 65;
			last = (sbyte*)((nint)last + 1);
			if ((uint)num4 <= 25u)
			{
				num2 += 32;
			}
		}
		while (--count != 0u && a != 0 && a == num2);
		return a - num2;
	}

	/// <summary>
	/// Uppercases a–z in place and returns the same pointer; str must not be null, since its first
	/// byte is read without a check.
	/// </summary>
	internal unsafe static sbyte* StrUpr(sbyte* str)
	{
		sbyte* ptr = str;
		if (*str != 0)
		{
			do
			{
				sbyte b = *ptr;
				if (97 <= b && b <= 122)
				{
					*ptr = (sbyte)(b - 32);
				}
				ptr = (sbyte*)((nint)ptr + 1);
			}
			while (*ptr != 0);
		}
		return str;
	}

	internal unsafe static sbyte* StrLwr(sbyte* str)
	{
		sbyte* ptr = str;
		if (*str != 0)
		{
			do
			{
				sbyte b = *ptr;
				if (65 <= b && b <= 90)
				{
					*ptr = (sbyte)(b + 32);
				}
				ptr = (sbyte*)((nint)ptr + 1);
			}
			while (*ptr != 0);
		}
		return str;
	}

	/// <summary>
	/// Case-insensitive search for the first needleSize characters of needle. num stays equal to
	/// haystack - needle, so num + ptr addresses the haystack byte that lines up with ptr. A
	/// needleSize of 0 matches at once. Returns the match start, or null once the terminator has
	/// been tried without a match.
	/// </summary>
	internal unsafe static sbyte* Strnistr(sbyte* haystack, sbyte* needle, int needleSize)
	{
		sbyte* ptr;
		sbyte* ptr2 = (sbyte*)((nint)needle + needleSize);
		int num = (int)((nint)haystack - (nint)needle);
		while (true)
		{
			ptr = needle;
			if (tolower(*haystack) == tolower(*needle))
			{
				// The loop advances before comparing, so it also reads needle[needleSize]; a
				// mismatch there still leaves ptr == ptr2, so that byte does not decide the match.
				while ((nuint)(nint)ptr < (nuint)(nint)ptr2)
				{
					ptr = (sbyte*)((nint)ptr + 1);
					if (tolower(*(sbyte*)(num + (nint)ptr)) !=
						tolower(*ptr))
					{
						break;
					}
				}
			}
			if ((nint)ptr == (nint)ptr2)
			{
				break;
			}
			sbyte b = *haystack;
			haystack = (sbyte*)((nint)haystack + 1);
			num++;
            if (b == 0)
			{
				return null;
			}
		}
		return haystack;
	}

	internal unsafe static void* MemAlloc(uint size)
	{
		return Module1.ReallocateMemory(null, size);
	}

	internal unsafe static MtAlarm.AlarmPair* ClearAlarmPairState(MtAlarm.AlarmPair* a)
	{
		*(int*)((nint)a + 28) = 0;
		return a;
	}

	internal unsafe static void RegisterFirstExitHandler()
	{
		_atexit_m(&FirstExitCleanup);
	}

	internal unsafe static void RegisterSecondExitHandler()
	{
		_atexit_m(&SecondExitCleanup);
	}

	internal unsafe static AutoCs* AcquireLock(AutoCs* a, MtCriticalSection* refCs)
	{
		*(int*)a = (int)refCs;
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)refCs);
		return a;
	}

	internal unsafe static void ReleaseLock(AutoCs* a)
	{
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)(*(int*)a));
	}

	internal unsafe static AlarmList* InitAlarmList(AlarmList* a)
	{
		*(int*)a = 0;
		*(int*)((nint)a + 4) = 0;
		*(int*)((nint)a + 8) = 0;
		*(short*)((nint)a + 12) = 20;
		return a;
	}

	internal unsafe static void ReleaseAlarmList(AlarmList* a)
	{
		Module1.ClearAlarmList(a);
	}

	/// <summary>
	/// Appends one 32-byte slot. The list grows by the step at offset 12 when the count at 4 equals
	/// the capacity at 8. Returns 0 and leaves the list unchanged if growth fails. Only the field
	/// at offset 28 of the new slot is cleared.
	/// </summary>
	internal unsafe static int AddAlarmPair(AlarmList* a)
	{
		AlarmList* ptr = (AlarmList*)((nint)a + 4);
		if (*(int*)((nint)a + 8) == *(int*)ptr && Module1.GrowAlarmList(a, *(short*)((nint)a + 12)) == 0)
		{
			return 0;
		}
		MtAlarm.AlarmPair* ptr2 = (MtAlarm.AlarmPair*)(*(int*)ptr * 32 + *(int*)a);
		bool flag = false;
		try
		{
			if (null != ptr2)
			{
				*(int*)((nint)ptr2 + 28) = 0;
			}
			flag = true;
		}
		finally
		{
			if (!flag)
			{
				Module1.delete(ptr2, (void*)(*(int*)a + *(int*)((nint)a + 4) * 32));
			}
		}
		*(int*)ptr = *(int*)ptr + 1;
		return 1;
	}

	internal unsafe static MtAlarm.AlarmPair* GetAlarmPair(AlarmList* a, int n)
	{
		return (MtAlarm.AlarmPair*)(n * 32 + *(int*)a);
	}

	internal unsafe static int GetAlarmCount(AlarmList* a)
	{
		return *(int*)((nint)a + 4);
	}

	/// <summary>
	/// Frees the storage and zeroes the pointer, count and capacity; the growth step at offset 12
	/// is kept.
	/// </summary>
	internal unsafe static void ClearAlarmList(AlarmList* a)
	{
		nint num = (nint)a + 4;
		void* ptr = (void*)(*(int*)a);
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)a = 0;
		*(int*)num = 0;
		*(int*)((nint)a + 8) = 0;
	}

	internal unsafe static MtAlarm.AlarmPair* GetAlarmPairByIndex(AlarmList* a, int n)
	{
		return (MtAlarm.AlarmPair*)(n * 32 + *(int*)a);
	}

	/// <summary>
	/// Growing by 0 succeeds without reallocating. If the reallocation returns null, the old
	/// pointer and capacity stay in place and 0 is returned.
	/// </summary>
	internal unsafe static int GrowAlarmList(AlarmList* a, int nPositions)
	{
		if (nPositions == 0)
		{
			return 1;
		}
		MtAlarm.AlarmPair* ptr = (MtAlarm.AlarmPair*)Module1.ReallocateMemory((void*)(*(int*)a), (uint)((*(int*)((nint)a + 8) + nPositions) * 32));
		if (null == ptr)
		{
			return 0;
		}
		*(int*)a = (int)ptr;
		*(int*)((nint)a + 8) = *(int*)((nint)a + 8) + nPositions;
		return 1;
	}

	internal unsafe static void MemFree(void* ptr)
	{
		Module1.ReallocateMemory(ptr, 0u);
	}

	internal unsafe static void delete(void* A_0, void* A_1)
	{
	}

	internal unsafe static void* PlacementNew(uint __unnamed000, void* _Where)
	{
		return _Where;
	}

	/// <summary>
	/// Resets the event after a successful wait; this is needed because CreateEvent makes
	/// manual-reset events that stay signaled otherwise.
	/// </summary>
	internal unsafe static int WaitAndReset(MtEvent* a, uint wTimeoutInMs)
	{
		if (0u == WaitForSingleObject(*(int*)a, wTimeoutInMs))
		{
			if (ResetEvent(*(int*)a) == 0)
			{
				GetLastError();
			}
			return 1;
		}
		return 0;
	}

	internal unsafe static void InitCriticalSection(MtCriticalSection* a, sbyte* szName)
	{
		InitializeCriticalSection((_RTL_CRITICAL_SECTION*)a);
	}

	internal unsafe static void CloseEvent(MtEvent* a)
	{
		CloseHandle(*(int*)a);
	}

	/// <summary>
	/// Creates an unnamed manual-reset event that starts non-signaled; szName is not used.
	/// </summary>
	internal unsafe static MtEvent* CreateEvent(MtEvent* a, sbyte* szName)
	{
		*(int*)a = CreateEventA(null, 1, 0, null);
		return a;
	}

	internal unsafe static void DeleteLock(MtCriticalSection* a)
	{
		DeleteCriticalSection((_RTL_CRITICAL_SECTION*)a);
	}

	internal unsafe static MtCriticalSection* GetCriticalSection(MtCriticalSection* a)
	{
		return a;
	}

	internal unsafe static void DisposeStream(ICommunicationStream* a)
	{
	}

	internal unsafe static void SetOverwriteMode(CircularBufferEx* a, int writeOver)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)((nint)a + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		*(int*)((nint)a + 40) = writeOver;
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
	}

	/// <summary>
	/// Reports nSize as read before the read from the buffer at offset 4 happens, whatever
	/// ReadBuffer returns.
	/// </summary>
	internal unsafe static int ReadPipe(PipeStream* a, void* buf, uint nSize, uint* pRead)
	{
		*(int*)pRead = (int)nSize;
		return Module1.ReadBuffer((CircularBufferEx*)(*(int*)((nint)a + 4)), buf, nSize);
	}

	internal unsafe static int WritePipe(PipeStream* a, void* buf, uint nSize)
	{
		return Module1.WriteBuffer((CircularBufferEx*)(*(int*)((nint)a + 8)), buf, nSize);
	}

	internal unsafe static uint GetReadBufferCount(PipeStream* a)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)(*(int*)((nint)a + 4));
		CircularBufferEx* ptr2 = (CircularBufferEx*)((nint)ptr + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		uint result = Module1.GetDataCount((CircularBuffer*)ptr);
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		return result;
	}

	internal unsafe static uint GetWriteBufferCount(PipeStream* a)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)(*(int*)((nint)a + 8));
		CircularBufferEx* ptr2 = (CircularBufferEx*)((nint)ptr + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		uint result = Module1.GetDataCount((CircularBuffer*)ptr);
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		return result;
	}

	internal unsafe static void ResetReadBuffer(PipeStream* a)
	{
		Module1.ResetBufferEvents((CircularBufferEx*)(*(int*)((nint)a + 4)));
	}

	/// <summary>
	/// Polls the buffer at offset 8 under its lock with SleepFor(1) between checks, and returns
	/// only when its count is zero; there is no timeout.
	/// </summary>
	internal unsafe static void WaitForDrain(PipeStream* a)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)(*(int*)((nint)a + 8));
		CircularBufferEx* ptr2 = (CircularBufferEx*)((nint)ptr + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		uint num = Module1.GetDataCount((CircularBuffer*)ptr);
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr2);
		if (num != 0u)
		{
			do
			{
				Module1.SleepFor(1u);
				CircularBufferEx* ptr3 = (CircularBufferEx*)(*(int*)((nint)a + 8));
				CircularBufferEx* ptr4 = (CircularBufferEx*)((nint)ptr3 + 16);
				EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr4);
				uint num2 = Module1.GetDataCount((CircularBuffer*)ptr3);
				LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr4);
				num = num2;
			}
			while (num != 0u);
		}
	}

	internal unsafe static int SetPipeWaitCondition(PipeStream* a, MtEvent* pEvent, uint nBytesToWaitFor, ushort characterToWaitFor)
	{
		Module1.SetWaitCondition((CircularBufferEx*)(*(int*)((nint)a + 4)), pEvent, nBytesToWaitFor, characterToWaitFor);
		return 1;
	}

	/// <summary>
	/// Clamps nSize to the bytes held in the buffer at offset 4 and reads that many from it.
	/// Example: 100 requested with 30 held reads 30, returning 30 on success or 0 if ReadBuffer
	/// fails.
	/// </summary>
	internal unsafe static uint WriteUpTo(PipeStream* a, void* buf, uint nSize)
	{
		CircularBufferEx* ptr = (CircularBufferEx*)(*(int*)((nint)a + 4));
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)((nint)ptr + 16));
		uint num = Module1.GetDataCount((CircularBuffer*)ptr);
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)((nint)ptr + 16));
		uint num2;
		if (nSize <= num)
		{
			num2 = nSize;
		}
		else
		{
			num2 = num;
		}
		nSize = num2;
		uint result;
		if (Module1.ReadBuffer((CircularBufferEx*)(*(int*)((nint)a + 4)), buf, nSize) != 0)
		{
			result = nSize;
		}
		else
		{
			result = 0u;
		}
		return result;
	}

	/// <summary>
	/// A Pipe holds two locked buffers, at offsets 0 and 64; each is sized through CommitWrite and
	/// then gets the same overwrite flag under its own lock. Always returns 1.
	/// </summary>
	internal unsafe static int InitPipe(Pipe* a, uint bufferSize12, uint bufferSize21, int writeOver)
	{
		Module1.CommitWrite((CircularBufferEx*)a, bufferSize12);
		Module1.CommitWrite((CircularBufferEx*)((nint)a + 64), bufferSize21);
		Pipe* ptr = (Pipe*)((nint)a + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		*(int*)((nint)a + 40) = writeOver;
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		Pipe* ptr2 = (Pipe*)((nint)a + 64);
		Pipe* ptr3 = (Pipe*)((nint)ptr2 + 16);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr3);
		*(int*)((nint)ptr2 + 40) = writeOver;
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr3);
		return 1;
	}

	internal unsafe static ICommunicationStream* GetReadStream(Pipe* a)
	{
		return (ICommunicationStream*)((nint)a + 128);
	}

	internal unsafe static ICommunicationStream* GetWriteStream(Pipe* a)
	{
		return (ICommunicationStream*)((nint)a + 140);
	}

	internal unsafe static void ClearPipeBuffers(Pipe* a)
	{
		Module1.CommitWrite((CircularBufferEx*)a, 0u);
		Module1.CommitWrite((CircularBufferEx*)((nint)a + 64), 0u);
	}

	internal unsafe static void ResetPipeState(Pipe* a)
	{
		Module1.ResetBufferEvents((CircularBufferEx*)a);
		Module1.ResetBufferEvents((CircularBufferEx*)((nint)a + 64));
	}

	/// <summary>
	/// The counter goes at offset 0 and the frequency at offset 8; either is set to 0 if its query
	/// fails.
	/// </summary>
	internal unsafe static PerformanceTimer* InitTimer(PerformanceTimer* a)
	{
		PerformanceTimer* ptr = (PerformanceTimer*)((nint)a + 8);
		if (0 == QueryPerformanceFrequency((_LARGE_INTEGER*)ptr))
		{
			*(long*)ptr = 0L;
		}
		if (QueryPerformanceCounter((_LARGE_INTEGER*)a) == 0)
		{
			*(long*)a = 0L;
		}
		return a;
	}

	[System.Runtime.CompilerServices.SpecialName]
	internal unsafe static @string* Assign(@string* a, @string* r)
	{
		Module1.CopyValue(a, (sbyte*)(*(int*)r));
		return a;
	}

	internal unsafe static @string* Assign(@string* a, sbyte* pszValue)
	{
		Module1.CopyValue(a, pszValue);
		return a;
	}

	internal unsafe static void ReleaseString(@string* a)
	{
		void* ptr = (void*)(*(int*)a);
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
	}

	internal unsafe static int GetLength(stringb* a)
	{
		return *(int*)((nint)a + 4) - *(int*)a;
	}

	/// <summary>
	/// Writes num as unsigned decimal, left-padded with '0' to at least positions digits, and
	/// returns a pointer to the terminator, not to buf. Example: 42 with positions 5 writes "00042"
	/// and returns buf + 5. A negative num prints as its large unsigned value.
	/// </summary>
	internal unsafe static sbyte* QuickLToA(sbyte* buf, int num, ushort positions)
	{
		uint num2 = (uint)num;
		ushort num3 = 1;
		uint num7 = (uint)num;
		if ((uint)num > 9u)
		{
			do
			{
				num7 /= 10u;
				num3 = (ushort)(num3 + 1u);
			}
			while (num7 > 9u);
		}
		sbyte* ptr = buf;
		// Padding zeros are written first; the digits then fill from position num3 - 1 backward,
		// taking the last digit first.
		if ((uint)num3 < (uint)positions)
		{
			do
			{
				*buf = 48;
				buf = (sbyte*)((nint)buf + 1);
				num3 = (ushort)(num3 + 1u);
			}
			while ((uint)num3 < (uint)positions);
		}
        var ptr5 = (sbyte*)((nint)ptr + num3);
        var ptr6 = ptr5;
		uint num4;
		do
		{
			ptr6 = (sbyte*)((nint)ptr6 - 1);
			uint num9 = num2 / 10u;
			num4 = num2 - 10u * num9;
			num2 = num9;
			*ptr6 = (sbyte)(num4 + 48U);
		}
		while (num2 > 0u);
		*ptr5 = 0;
		return ptr5;
	}

	internal unsafe static long ToDateTimeTicks(DateTime* dt)
	{
		return Module1.EncodeTicks(*(short*)dt, *(sbyte*)((nint)dt + 3), *(sbyte*)((nint)dt + 2), *(sbyte*)((nint)dt + 5), *(sbyte*)((nint)dt + 4), *(sbyte*)((nint)dt + 7), *(sbyte*)((nint)dt + 6) * 10000);
	}

	internal unsafe static void delete(void* ptr)
	{
        Module1.ReallocateMemory(ptr, 0u);
    }

    /// <summary>
    /// Least-squares fit y = m·x + b over n points. It returns 1 for n &lt;= 1 and 2 when all x are
    /// equal (zero variance); in both cases m and b are set to 0. Otherwise it returns 0. Example:
    /// x = {0,1,2}, y = {1,3,5} gives sums 3, 9, 5, 13, so den = 5 - 9/3 = 2, m = (13 - 27/3)/2 = 2
    /// and b = (9 - 2·3)/3 = 1.
    /// </summary>
    internal unsafe static int LinearRegression(double* x, double* y, int n, double* m, double* b)
	{
        double num;
        double* ptr;
        double num3, num6;
        double num4;
        double num5;
        int result = 0;
		num = 0.0;
		num4 = 0.0;
		num5 = 0.0;
		num6 = 0.0;
		if (n <= 1)
		{
			*m = 0.0;
			*b = 0.0;
			result = 1;
			return result;
		}
		if (0 < n)
		{
			ptr = x;
			// y is read through its byte distance from x, so one pointer walks both arrays.
			int num11 = (int)((nint)y - (nint)x);
			int num12 = n;
			do
			{
				double num13 = *ptr;
				num += num13;
				double num14 = *(double*)((nint)num11 + (nint)ptr);
				num4 += num14;
				num5 += num13 * num13;
				num6 += num14 * num13;
				ptr = (double*)((nint)ptr + 8);
				num12 += -1;
			}
			while (num12 > 0);
		}
		num3 = 1.0 / (double)n;
		double num8 = num5 - num * num * num3;
		if (num8 != 0.0)
		{
			double num9 = (num6 - num4 * num * num3) / num8;
			*m = num9;
			*b = (num4 - num9 * num) * num3;
		}
		else
		{
			*m = 0.0;
			*b = 0.0;
			result = 2;
		}
		return result;
	}

	/// <summary>
	/// a0 is the X² coefficient and a2 the constant term.
	/// </summary>
	internal static double QuadraticValue(double a0, double a1, double a2, double X)
	{
		return a0 * X * X + a1 * X + a2;
	}

	internal unsafe static void FreeMatrixData(Matrix* a)
	{
        void* ptr = (void*)(*(int*)((nint)a + 8));
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)((nint)a + 8) = 0;
	}

	/// <summary>
	/// Row-major: rows at offset 0, columns at 4, data at 8. Element (2,3) in a 5-column matrix
	/// lies (5·2 + 3)·8 = 104 bytes into the data.
	/// </summary>
	internal unsafe static double* GetElementPointer(Matrix* a, uint row, uint col)
	{
		return (double*)((*(int*)((nint)a + 4) * (int)row + (int)col) * 8 + *(int*)((nint)a + 8));
	}

	/// <summary>
	/// Reallocates to rows·columns doubles (the shift by 3 multiplies by 8) and stores the new
	/// sizes; no elements are initialized or moved.
	/// </summary>
	internal unsafe static void ResizeMatrix(Matrix* a, uint rows, uint columns)
	{
		void* ptr = (void*)(*(int*)((nint)a + 8));
		*(int*)((nint)a + 8) = (int)Module1.ReallocateMemory(ptr, rows * columns << 3);
		*(int*)a = (int)rows;
		*(int*)((nint)a + 4) = (int)columns;
	}

	internal unsafe static void ReleaseMatrixData(Matrix* a)
	{
		void* ptr = (void*)(*(int*)((nint)a + 8));
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)((nint)a + 8) = 0;
	}

	internal unsafe static void ScaleRow(Matrix* a, uint r, double div)
	{
		uint num = (uint)(*(int*)((nint)a + 4));
		Module1.ScaleArray((double*)((int)(num * r * 8u) + *(int*)((nint)a + 8)), div, num);
	}

	/// <summary>
	/// Divides count doubles by a using one reciprocal multiply each, eight per pass and then the
	/// count &amp; 7 remainder one by one. Example: count 19 makes two passes of 8 and then 3
	/// singles.
	/// </summary>
	internal unsafe static void ScaleArray(double* dst, double a, uint count)
	{
		uint num = count & 7u;
		count >>= 3;
		if (0u != count)
		{
			double num2 = 1.0 / a;
			do
			{
				count -= 1u;
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
				*dst *= num2;
				dst = (double*)((nint)dst + 8);
			}
			while (0u != count);
		}
		if (0u != num)
		{
			double num3 = 1.0 / a;
			do
			{
				num -= 1u;
				*dst *= num3;
				dst = (double*)((nint)dst + 8);
			}
			while (0u != num);
		}
	}

	internal unsafe static AlarmTimer.AlarmEventPair* AsAlarmEventPair(AlarmTimer.AlarmEventPair* a)
	{
		return a;
	}

	internal unsafe static void RegisterAlarmExitHandler()
	{
		_atexit_m(&AlarmExitCleanup);
	}

	internal unsafe static AutoCs* AcquireLock(AutoCs* a, _RTL_CRITICAL_SECTION* refCs)
	{
		*(int*)a = (int)refCs;
		EnterCriticalSection(refCs);
		return a;
	}

	internal unsafe static AlarmEventList* InitAlarmEventList(AlarmEventList* a)
	{
		*(int*)a = 0;
		*(int*)((nint)a + 4) = 0;
		*(int*)((nint)a + 8) = 0;
		*(short*)((nint)a + 12) = 20;
		return a;
	}

	internal unsafe static void ReleaseAlarmEventList(AlarmEventList* a)
	{
		Module1.ClearAlarmEventList(a);
	}

	internal unsafe static int AddAlarmEvent(AlarmEventList* a)
	{
		AlarmEventList* ptr = (AlarmEventList*)((nint)a + 4);
		if (*(int*)((nint)a + 8) == *(int*)ptr && Module1.GrowAlarmEventList(a, *(short*)((nint)a + 12)) == 0)
		{
			return 0;
		}
		*(int*)ptr = *(int*)ptr + 1;
		return 1;
	}

	internal unsafe static int RemoveAlarmEvents(AlarmEventList* a, int nStart)
	{
		return Module1.RemoveAlarmEvents(a, nStart, 1);
	}

	internal unsafe static AlarmTimer.AlarmEventPair* GetAlarmEventPair(AlarmEventList* a, int n)
	{
		return (AlarmTimer.AlarmEventPair*)(n * 24 + *(int*)a);
	}

	/// <summary>
	/// Returns the element at index count - 1; the list must hold at least one element.
	/// </summary>
	internal unsafe static AlarmTimer.AlarmEventPair* GetLastAlarmEventPair(AlarmEventList* a)
	{
		return (AlarmTimer.AlarmEventPair*)(*(int*)a + *(int*)((nint)a + 4) * 24 - 24);
	}

	internal unsafe static int GrowAlarmEventList(AlarmEventList* a, int nPositions)
	{
		if (nPositions == 0)
		{
			return 1;
		}
		AlarmTimer.AlarmEventPair* ptr = (AlarmTimer.AlarmEventPair*)Module1.ReallocateMemory((void*)(*(int*)a), (uint)((*(int*)((nint)a + 8) + nPositions) * 24));
		if (null == ptr)
		{
			return 0;
		}
		*(int*)a = (int)ptr;
		*(int*)((nint)a + 8) = *(int*)((nint)a + 8) + nPositions;
		return 1;
	}

	/// <summary>
	/// Clamps the growth step to 1..30000 so it fits the short at offset 12: 0 becomes 1 and 40000
	/// becomes 30000.
	/// </summary>
	internal unsafe static void SetAlarmStep(AlarmEventList* a, int nStep)
	{
		if (nStep < 1)
		{
			nStep = 1;
		}
		else
		{
			int num;
			if (nStep <= 30000)
			{
				num = nStep;
			}
			else
			{
				num = 30000;
			}
			nStep = num;
		}
		*(short*)((nint)a + 12) = (short)nStep;
	}

	internal unsafe static int GetAlarmEventCount(AlarmEventList* a)
	{
		return *(int*)((nint)a + 4);
	}

	/// <summary>
	/// nCount is clamped to the elements past nStart before validation, and the tail is shifted
	/// down with memmove. Example: count 5, nStart 1, nCount 10 clamps to 4, moves 0 bytes and
	/// leaves count 1. nStart == count clamps nCount to 0 and returns 0.
	/// </summary>
	internal unsafe static int RemoveAlarmEvents(AlarmEventList* a, int nStart, int nCount)
	{
		int num = *(int*)((nint)a + 4);
		if (nStart + nCount > num)
		{
			nCount = num - nStart;
		}
		int result;
		if (nStart <= num && 0 != num && nStart >= 0 && nCount >= 1)
		{
			int num2 = nStart + nCount;
			int ptr = *(int*)a;
			Module1.memmove((void*)(nStart * 24 + ptr), (void*)(num2 * 24 + ptr), (uint)((num - num2) * 24));
			*(int*)((nint)a + 4) = *(int*)((nint)a + 4) - nCount;
			result = 1;
		}
		else
		{
			result = 0;
		}
		return result;
	}

	internal unsafe static void ClearAlarmEventList(AlarmEventList* a)
	{
		nint num = (nint)a + 4;
		void* ptr = (void*)(*(int*)a);
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)a = 0;
		*(int*)num = 0;
		*(int*)((nint)a + 8) = 0;
	}

	internal unsafe static AlarmTimer.AlarmEventPair* PeekAlarmEventPair(AlarmEventList* a, int n)
	{
		return (AlarmTimer.AlarmEventPair*)(n * 24 + *(int*)a);
	}

	internal unsafe static void SetupTimer(PerformanceTimer* a)
	{
		PerformanceTimer* ptr = (PerformanceTimer*)((nint)a + 8);
		if (0 == QueryPerformanceFrequency((_LARGE_INTEGER*)ptr))
		{
			*(long*)ptr = 0L;
		}
		if (0 == QueryPerformanceCounter((_LARGE_INTEGER*)a))
		{
			*(long*)a = 0L;
		}
	}

	internal unsafe static @string* Reset(@string* a)
	{
		*(int*)a = 0;
		return a;
	}

	/// <summary>
	/// Frees and nulls the held buffer before copying, unlike Assign, which passes the current
	/// value straight to CopyValue.
	/// </summary>
	internal unsafe static @string* Assign2(@string* a, sbyte* pszValue)
	{
		void* ptr = (void*)(*(int*)a);
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)a = 0;
		Module1.CopyValue(a, pszValue);
		return a;
	}

	internal unsafe static void Clear(@string* a)
	{
		void* ptr = (void*)(*(int*)a);
		if (0u != (uint)ptr)
		{
			Module1.ReallocateMemory(ptr, 0u);
		}
		*(int*)a = 0;
	}

	/// <summary>
	/// Sets or clears a break on the handle at offset 4 while holding the critical section at
	/// offset 12.
	/// </summary>
	internal unsafe static void SetBreak(ComPortDriver* a, int bSet)
	{
		ComPortDriver* ptr = (ComPortDriver*)((nint)a + 12);
		EnterCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
		if (bSet != 0)
		{
			SetCommBreak(*(int*)((nint)a + 4));
		}
		else
		{
			ClearCommBreak(*(int*)((nint)a + 4));
		}
		LeaveCriticalSection((_RTL_CRITICAL_SECTION*)ptr);
	}

	internal unsafe static int ConfigureEventWait(ComPortDriver* a, MtEvent* pEvent, uint nBytesToWaitFor, ushort characterToWaitFor)
	{
		return 0;
	}

	/// <summary>
	/// Skips non-digit wide characters and parses the number from the first digit with _wtol:
	/// "COM12" gives 12, and a string without a digit gives -1.
	/// </summary>
	internal unsafe static int PortNumber(char* ptr)
	{
		char c = *(char*)ptr;
		if (c != 0)
		{
			while (isdigit(c) == 0)
			{
				ptr = (char*)((nint)ptr + 2);
				c = *(char*)ptr;
				if (c == 0)
				{
					return -1;
				}
            }
			if (*(char*)ptr != 0)
			{
				return _wtol(ptr);
			}
		}
		return -1;
	}

	internal unsafe static int SetPortNumbers(PortNumberSet* portNumbers)
	{
		Module1.UpdatePortNumbers(portNumbers, 1);
		return 1;
	}

	[System.Runtime.CompilerServices.SpecialName]
	internal unsafe static PortNumberSet* CopyPortNumberSet(PortNumberSet* a, PortNumberSet* @ref)
	{
		*(int*)a = 0;
		*(int*)((nint)a + 4) = 0;
		*(int*)((nint)a + 8) = 0;
		*(short*)((nint)a + 12) = 20;
		Module1.AssignPortNumberSet(a, @ref);
		return a;
	}

	internal unsafe static void ReleasePortNumbers(PortNumberSet* a)
	{
		Module1.ResetBuffer(a);
	}
}
