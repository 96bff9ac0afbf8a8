using System.Collections.Generic;
using System.Linq;

namespace norveRio {
	/// <summary>
	/// The web server's domains ("host" or "host:port"), tried in order from the one that answered
	/// last.
	/// </summary>
	public sealed class wDomainSet {
		public string[] domains { get; }
		public string lastDomain { get; set; }

		public wDomainSet(IEnumerable<string> domains) {
			this.domains = domains.ToArray();
			lastDomain = this.domains.FirstOrDefault() ?? "";
		}

		public IEnumerable<string> ordered() {
			return domains.Contains(lastDomain) ? domains.Where(i => i != lastDomain).Prepend(lastDomain) : domains;
		}
	}
}
