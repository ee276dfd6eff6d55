/*
 * Plans when each packet goes to each recipient, staggering recipients that share a network key.
 * NormalizeRemoteAddress reduces a path's remote address to such a key, whole for IPv4 and as a
 * /64 prefix for IPv6. AssignSlots groups recipients with equal keys when any of them is paced,
 * giving each member an index; BuildSendPlan turns slots into a time-sorted send list, and
 * SharedGroups reports one entry per group. Keys, slots and recipients are parallel lists sharing
 * one index, and a null array from AssignSlots means every recipient keeps DefaultSlot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AgentPipeClient
{
	internal static class SendScheduler
	{
		/// <summary>
		/// Position within a group sharing a key: member count and zero-based index. DefaultSlot,
		/// one member at index 0, marks a recipient on its own schedule.
		/// </summary>
		public readonly struct SendSlot : global::System.IEquatable<SendSlot>
		{
			public static readonly SendSlot DefaultSlot = new SendSlot(1, 0);

			private readonly int _members;

			private readonly int _index;

			public SendSlot(int members, int index)
			{
				_members = members;
				_index = index;
			}

			public int Members
			{
				get { return _members; }
				init { _members = value; }
			}

			public int Index
			{
				get { return _index; }
				init { _index = value; }
			}

			public override string ToString()
			{
				global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
				stringBuilder.Append("Slot");
				stringBuilder.Append(" { ");
				if (PrintMembers(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool PrintMembers(global::System.Text.StringBuilder stringBuilder)
			{
				stringBuilder.Append("Members = ");
				stringBuilder.Append((object?)Members);
				stringBuilder.Append(", Index = ");
				stringBuilder.Append((object?)Index);
				return true;
			}

			public static bool operator !=(SendSlot left, SendSlot right)
			{
				return !(left == right);
			}

			public static bool operator ==(SendSlot left, SendSlot right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				return global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_members) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_index);
			}

			public override bool Equals(object? obj)
			{
				if (obj is SendSlot other)
				{
					return Equals(other);
				}
				return false;
			}

			public bool Equals(SendSlot other)
			{
				if (global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_members, other._members))
				{
					return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_index, other._index);
				}
				return false;
			}

			public void Deconstruct(out int members, out int index)
			{
				members = Members;
				index = Index;
			}
		}

		/// <summary>
		/// One planned send: due time in ms from the plan's start, packet number and the
		/// recipient's index in the slot list.
		/// </summary>
		public readonly struct ScheduledSend : global::System.IEquatable<ScheduledSend>
		{
			private readonly double _dueMs;

			private readonly int _packet;

			private readonly int _recipient;

			public ScheduledSend(double dueMs, int packet, int recipient)
			{
				_dueMs = dueMs;
				_packet = packet;
				_recipient = recipient;
			}

			public double DueMs
			{
				get { return _dueMs; }
				init { _dueMs = value; }
			}

			public int Packet
			{
				get { return _packet; }
				init { _packet = value; }
			}

			public int Recipient
			{
				get { return _recipient; }
				init { _recipient = value; }
			}

			public override string ToString()
			{
				global::System.Text.StringBuilder stringBuilder = new global::System.Text.StringBuilder();
				stringBuilder.Append("Send");
				stringBuilder.Append(" { ");
				if (PrintMembers(stringBuilder))
				{
					stringBuilder.Append(' ');
				}
				stringBuilder.Append('}');
				return stringBuilder.ToString();
			}

			private bool PrintMembers(global::System.Text.StringBuilder stringBuilder)
			{
				stringBuilder.Append("DueMs = ");
				stringBuilder.Append((object?)DueMs);
				stringBuilder.Append(", Packet = ");
				stringBuilder.Append((object?)Packet);
				stringBuilder.Append(", Recipient = ");
				stringBuilder.Append((object?)Recipient);
				return true;
			}

			public static bool operator !=(ScheduledSend left, ScheduledSend right)
			{
				return !(left == right);
			}

			public static bool operator ==(ScheduledSend left, ScheduledSend right)
			{
				return left.Equals(right);
			}

			public override int GetHashCode()
			{
				return (global::System.Collections.Generic.EqualityComparer<double>.Default.GetHashCode(_dueMs) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_packet)) * -1521134295 + global::System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(_recipient);
			}

			public override bool Equals(object? obj)
			{
				if (obj is ScheduledSend other)
				{
					return Equals(other);
				}
				return false;
			}

			public bool Equals(ScheduledSend other)
			{
				if (global::System.Collections.Generic.EqualityComparer<double>.Default.Equals(_dueMs, other._dueMs) && global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_packet, other._packet))
				{
					return global::System.Collections.Generic.EqualityComparer<int>.Default.Equals(_recipient, other._recipient);
				}
				return false;
			}

			public void Deconstruct(out double dueMs, out int packet, out int recipient)
			{
				dueMs = DueMs;
				packet = Packet;
				recipient = Recipient;
			}
		}

		public const long WindowMs = 60000L;

		public const double PacingBudgetMs = 1000.0;

		/// <summary>
		/// Accepts only paths of kind Value3 whose remote text holds an address between the first
		/// slash and the last colon; anything else, or an unparsable address, gives null.
		/// </summary>
		public static string? NormalizeRemoteAddress(global::IceCandidates.PathInfo? path)
		{
			if (path == null || path.Kind() != global::IceCandidates.StreamOutcome.Value3)
			{
				return null;
			}
			string endpoint = path.Remote();
			int slash = endpoint.IndexOf('/');
			int colon = endpoint.LastIndexOf(':');
			if (slash < 0 || colon <= slash + 1)
			{
				return null;
			}
			if (!System.Net.IPAddress.TryParse(endpoint.AsSpan(slash + 1, colon - slash - 1), out System.Net.IPAddress? address))
			{
				return null;
			}
			// IPv4-mapped IPv6 addresses become plain IPv4 so both forms of one host yield the
			// same key.
			if (address.IsIPv4MappedToIPv6)
			{
				address = address.MapToIPv4();
			}
			if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
			{
				return address.ToString();
			}
			if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
			{
				return null;
			}
			// The last 8 bytes are zeroed and /64 appended, so every address in one /64 prefix
			// maps to the same key.
			byte[] addressBytes = address.GetAddressBytes();
			for (int i = 8; i < 16; i++)
			{
				addressBytes[i] = 0;
			}
			return new System.Net.IPAddress(addressBytes)?.ToString() + "/64";
		}

		/// <summary>
		/// Uses the later of two timestamps and returns false if neither is positive. Example: now
		/// 100000, times 50000 and 45000 give 50000 ms elapsed, under 60000, so true.
		/// </summary>
		public static bool IsWithinWindow(long nowMs, long firstMs, long secondMs)
		{
			long latest = global::System.Math.Max(firstMs, secondMs);
			if (latest > 0)
			{
				return nowMs - latest < 60000;
			}
			return false;
		}

		/// <summary>
		/// Each distinct non-null key is handled at its first index, counting members from there
		/// on; groups of two or more with any paced member get slots numbered in list order.
		/// Example: keys [A, B, A, null, A] with only the third paced give (3,0), (3,1), (3,2) at
		/// indices 0, 2 and 4, while B and null keep DefaultSlot. The array is created only when a
		/// group qualifies.
		/// </summary>
		public static SendSlot[]? AssignSlots(global::System.Collections.Generic.IReadOnlyList<string?> keys, global::System.Collections.Generic.IReadOnlyList<bool> paced)
		{
			SendSlot[]? result = null;
			global::System.Collections.Generic.HashSet<string> seen = new global::System.Collections.Generic.HashSet<string>();
			for (int i = 0; i < keys.Count; i++)
			{
				string? key = keys[i];
				if (key == null || !seen.Add(key))
				{
					continue;
				}
				int members = 0;
				bool anyPaced = false;
				for (int j = i; j < keys.Count; j++)
				{
					if (!(keys[j] != key))
					{
						members++;
						anyPaced |= paced[j];
					}
				}
				if (members >= 2 && anyPaced)
				{
					if (result == null)
					{
						result = Enumerable.ToArray(Enumerable.Repeat(SendSlot.DefaultSlot, keys.Count));
					}
					int index = 0;
					for (int k = i; k < keys.Count; k++)
					{
						if (keys[k] == key)
						{
							result[k] = new SendSlot(members, index++);
						}
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Limits spacing so all sends fit in 1000 ms: 10 packets for 3 members make 29 gaps,
		/// capping 50 ms to about 34.5 ms. Members below 1 count as 1; zero gaps or non-positive
		/// spacing return the input.
		/// </summary>
		public static double CapByBudget(double spacingMs, int packetCount, int members)
		{
			int gaps = packetCount * global::System.Math.Max(1, members) - 1;
			if (gaps <= 0 || spacingMs <= 0.0)
			{
				return spacingMs;
			}
			return global::System.Math.Min(spacingMs, 1000.0 / (double)gaps);
		}

		/// <summary>
		/// Lone recipients get packet i at i times packetSpacingMs; group members interleave at (i
		/// * Members + Index) times slotSpacingMs, so with 3 members and 10 ms, packet 1 at index 2
		/// is due at 50 ms.
		/// </summary>
		public static ScheduledSend[] BuildSendPlan(int packetCount, global::System.Collections.Generic.IReadOnlyList<SendSlot> slots, double packetSpacingMs, double slotSpacingMs)
		{
			ScheduledSend[] plan = new ScheduledSend[packetCount * slots.Count];
			int next = 0;
			for (int i = 0; i < packetCount; i++)
			{
				for (int j = 0; j < slots.Count; j++)
				{
					SendSlot slot = slots[j];
					double dueMs = ((slot.Members <= 1) ? ((double)i * packetSpacingMs) : ((double)(i * slot.Members + slot.Index) * slotSpacingMs));
					plan[next++] = new ScheduledSend(dueMs, i, j);
				}
			}
			// Ties on due time break by packet then recipient, giving one fixed order.
			global::System.Array.Sort(plan, (ScheduledSend left, ScheduledSend right) =>
			{
				int order = left.DueMs.CompareTo(right.DueMs);
				if (order != 0)
				{
					return order;
				}
				order = left.Packet.CompareTo(right.Packet);
				if (order != 0)
				{
					return order;
				}
				return left.Recipient.CompareTo(right.Recipient);
			});
			return plan;
		}

		/// <summary>
		/// Yields each group once, from its index-0 member; it runs lazily, so the lists are read
		/// only during enumeration and must still be parallel then.
		/// </summary>
		public static global::System.Collections.Generic.IEnumerable<(string? Key, int Members)> SharedGroups(global::System.Collections.Generic.IReadOnlyList<string?> keys, global::System.Collections.Generic.IReadOnlyList<SendSlot> slots)
		{
			for (int i = 0; i < slots.Count; i++)
			{
				if (slots[i].Members > 1 && slots[i].Index == 0 && keys[i] != null)
				{
					yield return (keys[i], slots[i].Members);
				}
			}
		}
	}
}
