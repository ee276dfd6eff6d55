using System;
using System.Windows;
using System.Windows.Controls;

namespace VeldeVia.Client.Shell;

/// <summary>The sidebar's Help menu: the guided tour again, the FAQ and the blog.</summary>
internal static class HelpMenu
{
    public static ContextMenu Create(Window owner, Action startTour, Action openFaq, Action openBlog)
    {
        var menu = new ContextMenu { DataContext = owner };
        menu.Items.Add(Item("Take the tour", startTour));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Frequently asked questions", openFaq));
        menu.Items.Add(Item("Blog", openBlog));
        return menu;
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }
}
