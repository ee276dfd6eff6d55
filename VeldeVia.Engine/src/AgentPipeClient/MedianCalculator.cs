namespace AgentPipeClient
{
	internal static class MedianCalculator
	{
		public const double AdjacentRatioLimit = 0.5;

		public static int ComputeMedian(global::System.Collections.Generic.IReadOnlyList<int> values, out int skipped)
		{
			skipped = 0;
			global::System.Collections.Generic.List<int> list = new global::System.Collections.Generic.List<int>(values.Count);
			int index;
			foreach (int item in values)
			{
				if (item > 0)
				{
					list.Add(item);
				}
			}
			if (list.Count == 0)
			{
				return 0;
			}
			list.Sort();
			if (list.Count == 1)
			{
				return list[0];
			}
			index = 0;
			while (index < list.Count / 2 && (double)list[index] < (double)list[index + 1] * 0.5)
			{
				index++;
			}
			skipped = index;
			return list[index];
		}
	}
}
