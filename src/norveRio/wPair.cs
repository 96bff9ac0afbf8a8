namespace norveRio {
	/// <summary>
	/// A pair that serialises as {"a":...,"b":...}.
	/// </summary>
	public class wPair<TA, TB> {
		public TA a { get; set; }
		public TB b { get; set; }

		public wPair(TA a, TB b) {
			this.a = a;
			this.b = b;
		}
	}
}
