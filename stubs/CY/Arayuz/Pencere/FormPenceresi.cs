// Stand-in for the maker's CY framework (not the real CY): the record form (FormPenceresi): one box per column, a grid of its lines, saved through app.Kaydet.
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CY.Veri;

namespace CY.Arayuz.Pencere;

/// <summary>
/// A modal form for a new record (Varsayilan defaults and the values passed) or an existing one: an option field is a
/// drop-down of its cy_secenek labels, a field referring to a table a drop-down of its records, any other field a text box.
/// A table with a &lt;tablo&gt;_kalem table gets a grid of its lines (the stored ones when editing), saved with the record.
/// </summary>
internal sealed class FormPenceresi : Window
{
    readonly Uygulama _app;
    readonly string _tablo;
    readonly long? _id;
    readonly Dictionary<string, string> _ilk;
    readonly Dictionary<string, Func<string>> _okuyucular = new(StringComparer.Ordinal);
    readonly DataGrid? _kalemIzgarasi;
    readonly TextBlock _hata = new() { Foreground = Renkler.Kirmizi, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };

    public FormPenceresi(Uygulama app, Davranis d, string tablo, long? id, object? degerler)
    {
        _app = app;
        _tablo = tablo;
        _id = id;
        _ilk = Ekran.FormDegerleri(app, d, tablo, id, degerler);
        Title = app.Baslik("tablo", tablo) + (id is { } v ? " · " + app.GorunumAdi(tablo, v) : " · yeni kayıt");
        Width = 640;
        Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var izgara = new Grid();
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        izgara.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        foreach (var alan in Ekran.FormAlanlari(app, tablo))
        {
            var satir = izgara.RowDefinitions.Count;
            izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var etiket = Ui.Yazi(Ekran.Etiket(app, tablo, alan), false, 13, false, true);
            etiket.Margin = new Thickness(0, 4, 12, 4);
            etiket.MaxWidth = 200;
            etiket.VerticalAlignment = VerticalAlignment.Center;
            var kontrol = Kontrol(alan, _ilk.GetValueOrDefault(alan, ""));
            kontrol.Margin = new Thickness(0, 3, 0, 3);
            Grid.SetRow(etiket, satir);
            Grid.SetRow(kontrol, satir);
            Grid.SetColumn(kontrol, 1);
            izgara.Children.Add(etiket);
            izgara.Children.Add(kontrol);
        }

        if (app.TabloVar(tablo + "_kalem"))
        {
            var izgaraK = _kalemIzgarasi = KalemIzgarasi(tablo + "_kalem", Ekran.KalemSutunlari(app, tablo), Ekran.FormKalemleri(app, tablo, id));
            var baslik = Ui.UstBaslik(app.Baslik("tablo", tablo + "_kalem"));
            baslik.Margin = new Thickness(0, 12, 0, 4);
            Grid.SetColumnSpan(baslik, 2);
            Grid.SetColumnSpan(izgaraK, 2);
            foreach (var e in new FrameworkElement[] { baslik, izgaraK })
            {
                Grid.SetRow(e, izgara.RowDefinitions.Count);
                izgara.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                izgara.Children.Add(e);
            }
        }

        var dugmeler = Ui.Yatay(8, Ui.Buton("Kaydet", "ana", "onay", Kaydet), Ui.Buton("Vazgeç", "ikincil", null, () => DialogResult = false));
        dugmeler.Margin = new Thickness(0, 10, 0, 0);
        var alt = Ui.Dikey(0, _hata, dugmeler);
        DockPanel.SetDock(alt, Dock.Bottom);
        var dp = new DockPanel { Margin = new Thickness(16) };
        dp.Children.Add(alt);
        dp.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = izgara });
        Content = dp;
    }

    /// <summary>The saved record's id (after DialogResult true).</summary>
    public long? KayitId { get; private set; }

    FrameworkElement Kontrol(string alan, string baslangic)
    {
        if (Ogeler(_tablo, alan, baslangic) is { } ogeler)
        {
            var s = Ui.Secim(null, ogeler, baslangic, "—");
            _okuyucular[alan] = () => s.SeciliDeger ?? "";
            return s;
        }
        var m = Ui.Metin(null, baslangic);
        _okuyucular[alan] = () => m.Deger;
        return m;
    }

    /// <summary>A field's choices: its cy_secenek labels, else the records of the table it refers to; null for a free field.</summary>
    List<SecimOgesi>? Ogeler(string tablo, string alan, string baslangic)
    {
        var secenekler = _app.Secenekler(tablo, alan);
        if (secenekler.Count > 0)
        {
            var ogeler = secenekler.Select(s => new SecimOgesi(s.Deger, s.Etiket)).ToList();
            if (baslangic.Length > 0 && ogeler.All(o => o.Deger != baslangic)) ogeler.Add(new SecimOgesi(baslangic, baslangic));
            return ogeler;
        }
        if (Ekran.Referans(_app, tablo, alan) is { } refTablo)
        {
            var ogeler = _app.Listele(refTablo, null, null, 500)
                .Select(r => new SecimOgesi(r.Id.ToString(CultureInfo.InvariantCulture), _app.GorunumAdi(refTablo, r.Id)))
                .ToList();
            if (baslangic.Length > 0 && ogeler.All(o => o.Deger != baslangic))
            {
                var ad = Cevir.SayisalMi(baslangic) ? _app.GorunumAdi(refTablo, Cevir.Tam(baslangic)) : "";
                ogeler.Add(new SecimOgesi(baslangic, ad.Length > 0 ? ad : baslangic));
            }
            return ogeler;
        }
        return null;
    }

    /// <summary>The lines' grid: one text column per line column (a drop-down for a choice field), the line's id kept unseen; rows can be added and deleted.</summary>
    DataGrid KalemIzgarasi(string kalemTablo, List<string> sutunlar, List<Dictionary<string, string>> satirlar)
    {
        var dt = new DataTable();
        foreach (var a in sutunlar.Append("id")) dt.Columns.Add(a, typeof(string));
        foreach (var satir in satirlar)
            dt.Rows.Add(dt.Columns.Cast<DataColumn>().Select(c => (object)satir.GetValueOrDefault(c.ColumnName, "")).ToArray());
        var g = new DataGrid
        {
            AutoGenerateColumns = false,
            CanUserAddRows = true,
            CanUserDeleteRows = true,
            MinHeight = 120,
            ItemsSource = dt.DefaultView,
        };
        foreach (var a in sutunlar)
        {
            var baslik = Ekran.Etiket(_app, kalemTablo, a);
            if (Ogeler(kalemTablo, a, "") is { } ogeler)
                g.Columns.Add(new DataGridComboBoxColumn { Header = baslik, ItemsSource = ogeler, SelectedValuePath = "Deger", DisplayMemberPath = "Etiket", SelectedValueBinding = new Binding(a) });
            else
                g.Columns.Add(new DataGridTextColumn { Header = baslik, Binding = new Binding(a) });
        }
        return g;
    }

    void Kaydet()
    {
        var girilen = _okuyucular.ToDictionary(kv => kv.Key, kv => kv.Value());
        var veri = Ekran.FormKaydi(_ilk, girilen, _id == null);
        _kalemIzgarasi?.CommitEdit(DataGridEditingUnit.Row, true);
        var dt = (_kalemIzgarasi?.ItemsSource as DataView)?.Table;
        var kalemler = dt == null ? null : Ekran.KalemKayitlari(dt.Rows.Cast<DataRow>()
            .Where(r => r.RowState != DataRowState.Deleted)
            .Select(r => dt.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => r[c] as string ?? "")));
        try
        {
            KayitId = _app.Kaydet(_tablo, veri, _id, kalemler);
            DialogResult = true;
        }
        catch (Exception e) when (e is Hata or DogrulamaHatasi)
        {
            _hata.Text = e.Message;
        }
    }
}
