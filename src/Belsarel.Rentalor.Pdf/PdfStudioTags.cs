/*
 * Checks that a PDF's structure tree fits a narrow accepted shape and throws a user-facing
 * exception when it does not. Read starts at the catalog's /StructTreeRoot, walks the parent
 * number tree to collect each key with its array, then confirms that every page's /StructParents
 * key exists and that no annotation carries /StructParent. Validate runs only these checks. The
 * remaining helpers copy direct objects into an output document and compare role or class maps by
 * a text signature, with depth and node limits on every recursion.
 */
using Belsarel.Rentalor.Core;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
namespace Belsarel.Rentalor.Pdf;
// The merger accepts only the baseline tag forms that it can relabel exactly.
internal static class PdfStudioTags
{
	/// <summary>
	/// Read rejects a structure tree root that has any key outside this set, and the keys are
	/// compared case-sensitively.
	/// </summary>
	private static readonly HashSet<string> RootKeys = new(StringComparer.Ordinal)
	{ "/Type", "/K", "/ParentTree", "/ParentTreeNextKey", "/RoleMap", "/ClassMap" };
	/// <summary>
	/// Allowed element keys; this set is not consulted anywhere in this class.
	/// </summary>
	private static readonly HashSet<string> ElementKeys = new(StringComparer.Ordinal)
	{ "/Type", "/S", "/P", "/Pg", "/K", "/A", "/C", "/R", "/T", "/Lang", "/Alt", "/E", "/ActualText" };
	/// <summary>
	/// The parsed data is discarded. A document without /StructTreeRoot passes, and any unsupported
	/// form throws.
	/// </summary>
	internal static void Validate(PdfDocument document) => Read(document);
	/// <summary>
	/// ParentTree maps each /Nums key to its array of owning elements, and TopLevel holds the
	/// root's /K elements.
	/// </summary>
	private sealed record Data(PdfDictionary? Root, PdfDictionary[] TopLevel,
		Dictionary<int, PdfArray> ParentTree, PdfDictionary? RoleMap, PdfDictionary? ClassMap);
	/// <summary>
	/// One instance is shared across a single recursion, so the 10,000 node cap counts the whole
	/// walk and the depth cap is 32.
	/// </summary>
	private sealed class Budget { private int nodes;
		public void Visit(int depth) { if (depth > 32 || ++nodes > 10_000) throw Unsupported(); } }
	/// <summary>
	/// Keeps an integer marked-content id only when the parent array points back to owner at that
	/// index. A child element becomes its clone if selected and is dropped otherwise, and arrays
	/// recurse. nodes is passed by ref so that nested arrays share one count.
	/// </summary>
	private static PdfItem? CloneKids(PdfItem? item, PdfDictionary owner,
		HashSet<PdfDictionary> selected, Dictionary<PdfDictionary, PdfDictionary> clones,
		PdfArray parents, PdfDocument output, int depth, ref int nodes)
	{
		if (depth > 32 || ++nodes > 10_000) throw Unsupported();
		if (item is null) return null;
		if (item is PdfInteger number) {
			int index = number.Value;
			// For example, kid 3 with a five-entry parent array whose entry [3] is owner is kept,
			// while kid 7, or an entry [3] that names another element, is dropped.
			if (index < 0 || index >= parents.Elements.Count ||
				!ReferenceEquals(Dictionary(parents.Elements[index]), owner)) return null;
			return number.Clone();
		}
		// A reference to any dictionary other than /StructElem reaches the array check below and
		// throws.
		if (item is PdfReference { Value: PdfDictionary child } && child.Elements.GetName("/Type") == "/StructElem")
			return selected.Contains(child) ? clones[child].Reference : null;
		if (item is not PdfArray array) throw Unsupported();
		PdfArray result = new(output);
		foreach (PdfItem value in array.Elements) {
			PdfItem? copied = CloneKids(value, owner, selected, clones, parents, output, depth + 1, ref nodes);
			if (copied is not null) result.Elements.Add(copied);
		}
		// An array with no kept entries yields null, in the same way as a dropped scalar.
		return result.Elements.Count == 0 ? null : result;
	}
	/// <summary>
	/// Returns null when the catalog has no structure tree.
	/// </summary>
	private static Data? Read(PdfDocument document) {
		PdfDictionary? root = Dictionary(document.Internals.Catalog.Elements["/StructTreeRoot"]);
		if (root is null) return null;
		if (root.Elements.GetName("/Type") != "/StructTreeRoot" ||
			root.Elements.Keys.Any(key => !RootKeys.Contains(key))) throw Unsupported();
		PdfDictionary? tree = Dictionary(root.Elements["/ParentTree"]);
		if (tree is null) throw Unsupported();
		Dictionary<int, PdfArray> values = [];
		HashSet<PdfDictionary> visited = [];
		int parentEntries = 0;
		void Walk(PdfDictionary node, int depth) {
			// The visited set also catches cycles and shared nodes, because reaching any node
			// twice throws.
			if (depth > 32 || !visited.Add(node) || visited.Count > 10_000) throw Unsupported();
			PdfArray? numbers = node.Elements.GetArray("/Nums");
			if (numbers is not null) {
				// /Nums holds key-value pairs, so an odd length is malformed.
				if (numbers.Elements.Count % 2 != 0) throw Unsupported();
				for (int index = 0; index < numbers.Elements.Count; index += 2) {
					if (numbers.Elements[index] is not PdfInteger key ||
						numbers.Elements[index + 1] is not PdfArray parents ||
						!values.TryAdd(key.Value, parents)) throw Unsupported();
					parentEntries += parents.Elements.Count;
					// Parent-array entries are capped at 10,000 in total across all leaves, not
					// only per leaf.
					if (parents.Elements.Count > 10_000 || parentEntries > 10_000) throw Unsupported();
				}
			}
			PdfArray? kids = node.Elements.GetArray("/Kids");
			if (kids is not null) foreach (PdfItem item in kids.Elements)
				Walk(Dictionary(item) ?? throw Unsupported(), depth + 1);
			// Each node must have exactly one of /Nums or /Kids, so a node with both or with
			// neither throws.
			if ((numbers is null) == (kids is null)) throw Unsupported();
		}
		Walk(tree, 0);
		foreach (PdfPage page in document.Pages) {
			// Every page needs a /StructParents value that is a parent tree key.
			if (!page.Elements.ContainsKey("/StructParents") ||
				!values.ContainsKey(page.Elements.GetInteger("/StructParents"))) throw Unsupported();
			PdfArray? annots = page.Elements.GetArray("/Annots");
			if (annots is not null && annots.Elements.Any(item => Dictionary(item)?.Elements.ContainsKey("/StructParent") == true))
				throw Unsupported();
		}
		return new(root, RootKids(root.Elements["/K"]), values,
			root.Elements.GetDictionary("/RoleMap"), root.Elements.GetDictionary("/ClassMap"));
	}
	/// <summary>
	/// /K may be a single /StructElem reference or an array of them. An absent /K or any other form
	/// throws.
	/// </summary>
	private static PdfDictionary[] RootKids(PdfItem? item) {
		if (item is PdfReference { Value: PdfDictionary element } &&
			element.Elements.GetName("/Type") == "/StructElem") return [element];
		if (item is not PdfArray array) throw Unsupported();
		if (array.Elements.Count > 10_000) throw Unsupported();
		return array.Elements.Select(child =>
			child is PdfReference { Value: PdfDictionary value } &&
			value.Elements.GetName("/Type") == "/StructElem" ? value : throw Unsupported()).ToArray();
	}
	/// <summary>
	/// Merges one kind of map from every source that has one. A key repeated across sources must
	/// have an identical signature or the call throws with name in the message. Returns null when
	/// no source has the map.
	/// </summary>
	private static PdfDictionary? MergeMap(Data?[] sources,
		Func<Data, PdfDictionary?> selector, PdfDocument output, string name)
	{
		PdfDictionary? outputMap = null;
		Dictionary<string, string> signatures = new(StringComparer.Ordinal);
		foreach (PdfDictionary map in sources.Where(value => value is not null).Cast<Data>().Select(selector)
			.Where(value => value is not null).Cast<PdfDictionary>()) foreach ((string key, PdfItem value) in map.Elements) {
				// Sorting dictionary keys makes maps that differ only in key order produce equal
				// signatures.
				string signature = Signature(value, new(), 0);
				if (signatures.TryGetValue(key, out string? existing) && existing != signature)
					throw new UserOperationException(
						$"Az akadálymentesített PDF-ek {name} leképezése ütközik.");
				signatures[key] = signature;
				outputMap ??= new(output);
				outputMap.Elements[key] = CloneValue(value, output);
			}
		return outputMap;
	}
	private static string Signature(PdfItem item, Budget budget, int depth) {
		budget.Visit(depth);
		// References throw here and in CloneValue, so only direct objects are compared or copied.
		return item switch {
			PdfReference => throw Unsupported(),
			PdfArray array => "[" + string.Join(',',
				array.Elements.Select(value => Signature(value, budget, depth + 1))) + "]",
			PdfDictionary dictionary => "{" + string.Join(',',
				dictionary.Elements.OrderBy(value => value.Key).Select(value =>
					value.Key + Signature(value.Value, budget, depth + 1))) + "}",
			_ => item.ToString() ?? ""
		};
	}
	/// <summary>
	/// Each top-level copy starts a fresh Budget.
	/// </summary>
	private static PdfItem CloneValue(PdfItem item, PdfDocument output) =>
		CloneValue(item, output, new(), 0);
	private static PdfItem CloneValue(PdfItem item, PdfDocument output, Budget budget, int depth) {
		budget.Visit(depth);
		return item switch {
			PdfReference => throw Unsupported(),
			PdfArray array => CloneArray(array, output, budget, depth + 1),
			PdfDictionary dictionary => CloneDictionary(dictionary, output, budget, depth + 1),
			_ => item.Clone()
		};
	}
	private static PdfArray CloneArray(PdfArray source, PdfDocument output, Budget budget, int depth) {
		PdfArray copy = new(output);
		foreach (PdfItem value in source.Elements)
			copy.Elements.Add(CloneValue(value, output, budget, depth));
		return copy;
	}
	private static PdfDictionary CloneDictionary(PdfDictionary source, PdfDocument output,
		Budget budget, int depth)
	{
		PdfDictionary copy = new(output);
		foreach (var (key, value) in source.Elements)
			copy.Elements[key] = CloneValue(value, output, budget, depth);
		return copy;
	}
	/// <summary>
	/// Follows one level of indirection and returns null for anything that is not a dictionary.
	/// </summary>
	private static PdfDictionary? Dictionary(PdfItem? item) =>
		item is PdfReference reference ? reference.Value as PdfDictionary : item as PdfDictionary;
	private static UserOperationException Unsupported() => new(
		"A PDF akadálymentesítési címkeszerkezete összetett vagy sérült; ez a művelet még nem őrizné meg biztonságosan.");
}
