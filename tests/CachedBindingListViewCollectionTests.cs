/*
 * Checks the cached view of CachedBindingListViewCollection against its source list. The view
 * changes only on UpdateView, Sort or Clear. Sorting uses several keys, ties keep list order, and
 * a selection flag moves with its item when sorting reorders the view.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using ClientServerCommon.DatabaseObjects;
using Jalrodor.Common.BindingListViewCollection;
using Xunit;

public class CachedBindingListViewCollectionTests {
    /// <summary>
    /// Adds four items straight to List. This raises no ListChanged, and the view stays empty until
    /// UpdateView.
    /// </summary>
    static CachedBindingListViewCollection<MaColoredArticle> Collection(List<ListChangedType> changes) {
        CachedBindingListViewCollection<MaColoredArticle> collection = new CachedBindingListViewCollection<MaColoredArticle>(true);
        collection.ListChanged += (sender, e) => changes.Add(e.ListChangedType);
        collection.List.Add(Ui.Article("Polo", "B-2", "Blue", "Shirts"));
        collection.List.Add(Ui.Article("Tee", "A-1", "Red", "Shirts"));
        collection.List.Add(Ui.Article("Aran", "C-3", "Cream", "Knitwear"));
        collection.List.Add(Ui.Article("Tee", "A-2", "Blue", "Shirts"));
        return collection;
    }

    static string[] Codes(CachedBindingListViewCollection<MaColoredArticle> collection) {
        return collection.Select(a => a.Code).ToArray();
    }

    [Fact]
    public void TheViewFollowsListOnlyAfterUpdateViewAndSortsByEachKeyInTurn() {
        List<ListChangedType> changes = new List<ListChangedType>();
        CachedBindingListViewCollection<MaColoredArticle> collection = Collection(changes);
        Assert.Equal(0, collection.Count);

        collection.UpdateView();
        Assert.Equal(new[] { "B-2", "A-1", "C-3", "A-2" }, Codes(collection));

        // Shirts sort before Knitwear when descending. Within Shirts, Polo comes before Tee, and
        // the two Tees keep list order, A-1 then A-2.
        collection.Sort = "Article.GoodsType.Name DESC, Article.Name ASC";
        Assert.Equal(new[] { "B-2", "A-1", "A-2", "C-3" }, Codes(collection));
        Assert.Equal(3, collection.IndexOf(collection.List[2]));

        collection.Sort = "Color.Name";
        // Blue, Blue, Cream, Red. B-2 stays ahead of A-2 because both are Blue and B-2 is first in
        // List.
        Assert.Equal(new[] { "B-2", "A-2", "C-3", "A-1" }, Codes(collection));

        collection.Sort = "";
        Assert.Equal(new[] { "B-2", "A-1", "C-3", "A-2" }, Codes(collection));

        collection.Clear();
        Assert.Empty(collection.List);
        Assert.Equal(0, collection.Count);
        // One Reset each for UpdateView, the three Sort assignments and Clear.
        Assert.Equal(Enumerable.Repeat(ListChangedType.Reset, 5), changes);
    }

    [Fact]
    public void ASelectionFlagFollowsItsItemThroughASort() {
        CachedBindingListViewCollection<MaColoredArticle> collection = Collection(new List<ListChangedType>());
        collection.UpdateView();
        collection.SetItemSelection(2, true);
        collection.SetItemSelection(1, true);
        collection.SetItemSelection(1, false);

        // After "Code DESC" the view reads C-3, B-2, A-2, A-1. Only C-3 was left selected, so only
        // index 0 reports true.
        collection.Sort = "Code DESC";

        Assert.Equal(new[] { true, false, false, false }, Enumerable.Range(0, 4).Select(collection.IsSelected));
        Assert.Equal("C-3", collection[0].Code);
    }
}
