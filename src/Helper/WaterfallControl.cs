/*
 * Lays out items in side-by-side ListView columns inside the template's UniformGrid, adding each
 * item to the column with the smallest recorded height. InitPanel rebuilds every column from
 * scratch and refills them from ItemsSource or Items. Later collection changes are copied into the
 * existing columns one item at a time. ItemsHeight holds one entry per column and is cleared and
 * refilled together with ItemsContorls. Nothing is built until the control is loaded and visible,
 * and grdRoot must be set by OnApplyTemplate before InitPanel runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ObroLio.Resources.Helper;

[TemplatePart(Name = "grdRoot", Type = typeof(UniformGrid))]
public class WaterfallControl : ItemsControl
{
    private UniformGrid grdRoot;
    /// <summary>
    /// One ListView per column, kept in the same order as ItemsHeight.
    /// </summary>
    private readonly List<ListView> ItemsContorls;
    /// <summary>
    /// Each column's DesiredSize.Height after its latest add; starts at 0 when InitPanel creates
    /// the column.
    /// </summary>
    private readonly List<double> ItemsHeight;

    public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns", typeof(int),
        typeof(WaterfallControl), new PropertyMetadata(3, OnColumnsChanged));

    public int Columns
    {
        get => (int)GetValue(ColumnsProperty);
        set => SetValue(ColumnsProperty, value);
    }

    /// <summary>
    /// Any change to this value rebuilds the panel; the number itself is never read.
    /// </summary>
    public static readonly DependencyProperty UpdateProperty = DependencyProperty.Register("Update", typeof(int),
        typeof(WaterfallControl), new PropertyMetadata(3, OnUpdateChanged));

    public int Update
    {
        get => (int)GetValue(UpdateProperty);
        set => SetValue(UpdateProperty, value);
    }

    private static void OnColumnsChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var value = (int)e.NewValue;
        // Zero or a negative count throws before the value is used.
        if (value < 1)
        {
            throw new ArgumentOutOfRangeException("Columns");
        }

        var ctrl = (WaterfallControl)sender;
        // While hidden, the new count is only used at the next InitPanel call.
        if (ctrl.Visibility != Visibility.Visible)
        {
            return;
        }

        ctrl.Columns = value;
        ctrl.InitPanel();
    }

    private static void OnUpdateChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
    {
        var ctrl = (WaterfallControl)sender;
        ctrl.InitPanel();
    }

    public WaterfallControl()
    {
        this.Loaded += WaterfallControl_Loaded;
        ItemsContorls = new List<ListView>();
        ItemsHeight = new List<double>();
    }

    private void WaterfallControl_Loaded(object sender, RoutedEventArgs e)
    {
        InitPanel();
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        grdRoot = (UniformGrid)GetTemplateChild("grdRoot");
    }

    protected override void OnItemsChanged(NotifyCollectionChangedEventArgs e)
    {
        switch (e.Action)
        {
            case NotifyCollectionChangedAction.Add:
            case NotifyCollectionChangedAction.Remove:
            {
                // Add and Remove share one loop over NewItems or OldItems; a null list skips the
                // loop.
                var enumer = (e.Action == NotifyCollectionChangedAction.Add ? e.NewItems : e.OldItems)?.GetEnumerator();
                while (enumer != null && enumer.MoveNext())
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        AddChildNOUpdate(enumer.Current);
                    }
                    else if (e.Action == NotifyCollectionChangedAction.Remove)
                    {
                        // The item's column is not tracked, so removal is tried on every column,
                        // and no entry in ItemsHeight changes.
                        foreach (var lv in ItemsContorls)
                        {
                            lv.Items.Remove(enumer.Current);
                        }
                    }
                }

                break;
            }
            case NotifyCollectionChangedAction.Replace:
            {
                var oldEnumer = e.OldItems?.GetEnumerator();
                var enumer = e.NewItems?.GetEnumerator();
                // Old and new items are paired in order, and the loop stops when either list runs
                // out. The new item takes the old item's index in the first column that holds it.
                while (enumer != null && enumer.MoveNext() && oldEnumer != null && oldEnumer.MoveNext())
                {
                    foreach (var lv in ItemsContorls)
                    {
                        if (!lv.Items.Contains(oldEnumer.Current))
                        {
                            continue;
                        }

                        var index = lv.Items.IndexOf(oldEnumer.Current);
                        lv.Items.Remove(oldEnumer.Current);
                        lv.Items.Insert(index, enumer.Current);
                        break;
                    }
                }

                break;
            }
            // Reset rebuilds every column; Move actions change nothing.
            case NotifyCollectionChangedAction.Reset:
            {
                InitPanel();
                break;
            }
        }
    }

    protected override void AddChild(object value)
    {
        // This picks the column by rendered ActualHeight, not by ItemsHeight, and it needs at
        // least one column.
        var orders = ItemsContorls.OrderBy(t => t.ActualHeight);
        var ctrl = orders.FirstOrDefault();
        ctrl.Items.Add(value);
        ctrl.UpdateLayout();
    }

    private void InitPanel()
    {
        if (!IsLoaded || Visibility != Visibility.Visible)
        {
            return;
        }

        // Scrolls back to the top only if the first ScrollViewer found is named SVWaterfall.
        var viewer = UIHelper.FindChildren<ScrollViewer>(this).FirstOrDefault();
        if (viewer != null && viewer.Name.Equals("SVWaterfall"))
        {
            viewer.ScrollToTop();
        }

        grdRoot.Children.Clear();
        ItemsContorls.Clear();
        ItemsHeight.Clear();

        for (var i = 0; i < Columns; i++)
        {
            var list = new ListView()
            {
                Style = Tag as Style
            };

            grdRoot.Children.Add(list);
            ItemsContorls.Add(list);
            ItemsHeight.Add(0);
        }

        // ItemsSource is used when set; otherwise items come from Items.
        if (ItemsSource != null)
        {
            var enumer = ItemsSource.GetEnumerator();
            while (enumer.MoveNext())
            {
                AddChildNOUpdate(enumer.Current);
            }
        }
        else
        {
            foreach (var item in Items)
            {
                AddChildNOUpdate(item);
            }
        }


        foreach (var lv in ItemsContorls)
        {
            lv.UpdateLayout();
        }
    }

    private void AddChildNOUpdate(object value)
    {
        // Items added while not loaded or hidden are not placed until the next rebuild.
        if (!IsLoaded || Visibility != Visibility.Visible)
        {
            return;
        }

        // With heights [120, 80, 80], the minimum is 80 and FindIndex returns 1, so ties go to the
        // leftmost column. The column is then measured again, and its DesiredSize becomes its new
        // height.
        var height = ItemsHeight.OrderBy(x => x).FirstOrDefault();
        var index = ItemsHeight.FindIndex((x) => x == height);
        ItemsContorls[index].Items.Add(value);
        ItemsContorls[index].UpdateLayout();
        ItemsHeight[index] = ItemsContorls[index].DesiredSize.Height;
    }
}
