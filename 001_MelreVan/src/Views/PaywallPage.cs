/*
 * Builds a subscription screen in code, offers two plans with a monthly or yearly toggle, and
 * either buys in the store or asks for an activation code. The constructor creates the price and
 * period labels once as fields. BuildPlans places them inside fresh plan cards, and SetYearly
 * rewrites their text and the toggle colours. On Android a plan button calls
 * SubscriptionService.PurchaseAsync and closes the page on success. Elsewhere it opens a prefilled
 * chat message instead, and the restore button and auto-renew policy text are replaced. Closing
 * dismisses the page only when it is on top of the modal stack, and quits the app when there is
 * neither manage mode nor an active subscription.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using MelreVan.Canvas;
using MelreVan.Subscription;

namespace MelreVan.Views;

/// <summary>شاشة الاشتراكات في هوية الليجو: أزرار مضلعة وبطاقات بطبعات ركائز وشريحة
/// صفراء للـ«متقدم». نسخة المتجر تشتري مباشرة، وباقي النسخ تطلب كود التفعيل على واتساب.</summary>
public sealed class PaywallPage : Microsoft.Maui.Controls.ContentPage
{
	const string PrivacyUrl = "https://studio.example/melrevan/";
	const string WhatsApp = "https://wa.me/15555550100";
	/// <summary>
	/// True when the page is opened to change plan: the header text differs, close only dismisses,
	/// and OnAppearing does not auto-close.
	/// </summary>
	readonly bool _manage;
	readonly SubscriptionService _sub = SubscriptionService.Instance;
	/// <summary>
	/// Billing selection written only by SetYearly and read at tap time by BuyAsync and
	/// OrderCodeAsync.
	/// </summary>
	bool _yearly;
	/// <summary>
	/// Re-entry flag for CloseAsync, so a close tap and a late purchase or restore completion
	/// cannot both pop.
	/// </summary>
	bool _closing;

	readonly Border _monthly, _yearlyBtn;
	/// <summary>
	/// These four labels outlive any one card: BuildPlans moves them into new cards and SetYearly
	/// changes their text without rebuilding.
	/// </summary>
	readonly Microsoft.Maui.Controls.Label _basicPrice, _basicPeriod, _advPrice, _advPeriod;
	readonly Microsoft.Maui.Controls.Label _renewal, _status;
	readonly Microsoft.Maui.Controls.ActivityIndicator _busy;
	readonly VerticalStackLayout _plans;

	public PaywallPage(bool manage = false)
	{
		_manage = manage;
		FlowDirection = FlowDirection.RightToLeft;
		BackgroundColor = Ui.Res("Plate");
		Shell.SetNavBarIsVisible(this, false);

		// The labels must exist before BuildPlans and SetYearly run further down, because both
		// read them.
		_basicPrice = Price(); _basicPeriod = Period();
		_advPrice = Price(); _advPeriod = Period();
		_renewal = Ui.Text("", 12, Ui.Res("TextMuted"));
		_status = Ui.Text("", 13, Ui.Res("Yellow"), bold: true);
		_busy = new Microsoft.Maui.Controls.ActivityIndicator { Color = Ui.Res("Yellow"), IsVisible = false, HeightRequest = 28 };
		_plans = new VerticalStackLayout { Spacing = 0 };

		var header = Ui.Text(
			_manage ? "اختر باقتك. يمكنك الترقية في أي وقت." : "⚠️ هذا التطبيق يعمل فقط من خلال اشتراك مدفوع. في حال عدم رغبتك في الاشتراك، اضغط إغلاق.",
			11, Ui.Res("TextMuted"));
		header.VerticalOptions = LayoutOptions.Center;

		// The close button goes through OnCloseAsync, which may quit the app instead of closing
		// the page.
		var closeBtn = Ui.Brick("إغلاق", "\uf00d", Ui.Res("Red"), Colors.White, OnCloseAsync, height: 40, fontSize: 14);
		var topBar = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
			ColumnSpacing = 10,
			Padding = new Thickness(16, 14, 16, 0),
			Children = { header }
		};
		Grid.SetColumn(closeBtn, 1);
		topBar.Children.Add(closeBtn);

		// العنوان
		var title = new VerticalStackLayout { Spacing = 4, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 4, 0, 20) };
		title.Children.Add(new Image { Source = "logo_mark.png", WidthRequest = 64, HeightRequest = 64, HorizontalOptions = LayoutOptions.Center });
		title.Children.Add(new Microsoft.Maui.Controls.Label { Text = "GoSim", FontFamily = "TajawalBold", FontSize = 28,
			TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center, FlowDirection = FlowDirection.LeftToRight });
		title.Children.Add(new Microsoft.Maui.Controls.Label { Text = "ابنِ روبوت LEGO SPIKE Prime وبرمجه وقُده",
			FontSize = 14, TextColor = Ui.Res("TextMuted"), HorizontalOptions = LayoutOptions.Center });

		// سحّاب الباقة الشهرية / السنوية
		_monthly = Ui.Brick("شهري", null, LegoPalette.Yellow, Ui.Res("Ink"), () => { SetYearly(false); return Task.CompletedTask; }, height: 40, fontSize: 15);
		_yearlyBtn = Ui.Brick("سنوي", null, Ui.Res("PlateStud"), Colors.White, () => { SetYearly(true); return Task.CompletedTask; }, height: 40, fontSize: 15);
		var billing = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
			ColumnSpacing = 8, WidthRequest = 260, HorizontalOptions = LayoutOptions.Center, Margin = new Thickness(0, 0, 0, 22),
			Children = { _monthly, _yearlyBtn }
		};
		// Setting the column after the initializer still works because Grid.Column is an attached
		// property read at layout time.
		Grid.SetColumn(_yearlyBtn, 1);

		// First fill of the plan cards; OnAppearing calls BuildPlans again so the current-plan
		// marking follows later subscription changes.
		BuildPlans();

		// معلومات الاشتراك
		var policyBox = new VerticalStackLayout { Spacing = 6 };
		policyBox.Children.Add(Ui.Text("📋 معلومات الاشتراك", 12, Ui.Res("TextMuted"), bold: true));
		policyBox.Children.Add(_renewal);
		policyBox.Children.Add(Ui.Text("• يتم الخصم فور الضغط على «اشترك الآن» وتأكيد الدفع من جوجل بلاي.", 12, Ui.Res("TextMuted")));
		policyBox.Children.Add(Ui.Text("• يمكن إلغاء الاشتراك في أي وقت من إعدادات جوجل بلاي ← الاشتراكات.", 12, Ui.Res("TextMuted")));
		policyBox.Children.Add(Ui.Text("• لا يوجد استرداد جزئي للفترة المتبقية بعد الإلغاء.", 12, Ui.Res("TextMuted")));
		var policy = Ui.Panel(policyBox);
		policy.Margin = new Thickness(0, 8, 0, 14);

		var promoBtn = Ui.Brick("لدي كود تفعيل", "\uf145", Ui.Res("PlateStud"), Colors.White, OnPromoAsync, height: 46, fontSize: 15);
		var restoreBtn = Ui.Brick("استعادة مشترياتي", "\uf2f9", Colors.Transparent, Ui.Res("Azure"), OnRestoreAsync, height: 42, fontSize: 14);

		var termsLabel = Ui.Text("بالضغط على «اشترك الآن» فإنك توافق على سياسة الخصوصية وشروط الاستخدام:", 12, Ui.Res("TextMuted"));
		termsLabel.HorizontalTextAlignment = TextAlignment.Center;
		var termsLink = new Microsoft.Maui.Controls.Label { Text = "🔒 سياسة الخصوصية وشروط الاستخدام", FontSize = 13, FontFamily = "TajawalBold",
			TextColor = Ui.Res("TextMuted"), TextDecorations = TextDecorations.Underline, HorizontalOptions = LayoutOptions.Center };
		termsLink.GestureRecognizers.Add(new TapGestureRecognizer
		{
			Command = new Command(async () =>
			{
				// Failures to open the privacy link are swallowed so the tap never throws out of
				// the command.
				try { await Launcher.OpenAsync(new Uri(PrivacyUrl)); } catch { }
			})
		});

		_status.HorizontalTextAlignment = TextAlignment.Center;
		// Stays hidden until ShowStatus reports a failed purchase or restore; SetBusy hides it
		// again.
		_status.IsVisible = false;

		var content = new VerticalStackLayout
		{
			Padding = new Thickness(18, 10, 18, 30),
			Spacing = 0,
			MaximumWidthRequest = 640,
			Children =
			{
				title, billing, _plans, _busy, _status, policy, promoBtn, restoreBtn,
				new BoxView { HeightRequest = 12, Color = Colors.Transparent },   // مسافة قبل «باستخدام التطبيق...» و«سياسة الخصوصية»
				termsLabel, termsLink
			}
		};

		// HasStore is true only on Android. Elsewhere the restore button is removed and the whole
		// policy panel content is swapped, so _renewal is never shown on those platforms.
		if (!HasStore)
		{
			// نسخة ويندوز: لا متجر ولا «استعادة مشترياتي»، ولا تجديد تلقائي.
			content.Children.Remove(restoreBtn);
			policy.Content = new VerticalStackLayout { Spacing = 6, Children =
			{
				Ui.Text("📋 الاشتراك في نسخة ويندوز", 12, Ui.Res("TextMuted"), bold: true),
				Ui.Text("• اختر الباقة واضغط «اطلب كود التفعيل» لتراسلنا على واتساب.", 12, Ui.Res("TextMuted")),
				Ui.Text("• يصلك كود صالح للمدة التي اخترتها، فتكتبه في «لدي كود تفعيل».", 12, Ui.Res("TextMuted")),
				Ui.Text("• لا تجديد تلقائي: عند انتهاء المدة تطلب كوداً جديداً.", 12, Ui.Res("TextMuted"))
			} };
			termsLabel.Text = "باستخدام التطبيق فإنك توافق على سياسة الخصوصية وشروط الاستخدام:";
		}

		var root = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) } };
		// The drawn background spans both rows behind the top bar and the scroll view, and it is
		// input-transparent so it does not take taps meant for the controls.
		var bp = new GraphicsView { Drawable = new Canvas.BaseplateDrawable(), InputTransparent = true };
		root.Add(bp);
		Grid.SetRowSpan(bp, 2);
		root.Add(topBar, 0, 0);
		root.Add(new ScrollView { Content = content }, 0, 1);
		Content = root;

		// Sets the initial monthly state: prices, period suffixes, toggle colours and renewal
		// sentence.
		SetYearly(false);
	}

	static Microsoft.Maui.Controls.Label Price() => new() { FontFamily = "TajawalBold", FontSize = 26, HorizontalOptions = LayoutOptions.Center };
	static Microsoft.Maui.Controls.Label Period() => new() { FontSize = 11, HorizontalOptions = LayoutOptions.Center };
	/// <summary>
	/// Store purchase and restore are offered only on Android; every other platform falls back to
	/// activation codes.
	/// </summary>
	static bool HasStore => DeviceInfo.Platform == DevicePlatform.Android;

	/// <summary>طلب كود تفعيل: رسالة واتساب جاهزة إلى الرقم المعروض للمشترين.</summary>
	async Task OrderCodeAsync(bool advanced)
	{
		// The tier and period are taken from the current toggle, e.g. advanced with yearly
		// selected produces the advanced plus yearly wording.
		string msg = $"السلام عليكم، أريد كود تفعيل GoSim لويندوز — الباقة {(advanced ? "المتقدمة" : "الأساسية")} ({(_yearly ? "سنوي" : "شهري")}).";
		// The message is percent-encoded with EscapeDataString before being appended as the text
		// query; launch errors are ignored.
		try { await Launcher.OpenAsync(new Uri(WhatsApp + "?text=" + Uri.EscapeDataString(msg))); } catch { }
	}

	/// <summary>تُعيد بناء خانتَي الخطط وتعلّم الباقة الحالية للمشترك.</summary>
	void BuildPlans()
	{
		_plans.Children.Clear();
		// Only labels whose parent is a Layout are detached; a label not yet placed has no parent
		// and is skipped.
		foreach (var lb in new[] { _basicPrice, _basicPeriod, _advPrice, _advPeriod })
			if (lb.Parent is Layout pr) pr.Remove(lb);  // تُفصل تسميات الأسعار عن الشبكة القديمة قبل إعادة استعمالها

		// One snapshot decides the marking: the basic card is current only when active with tier
		// Basic, and the advanced card when IsAdvanced is true.
		var cur = _sub.Current;
		var row = new Grid
		{
			ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
			ColumnSpacing = 12, Margin = new Thickness(0, 0, 0, 16)
		};
		row.Add(Plan("أساسي", Ui.Res("Azure"), Ui.Res("Ink"), _basicPrice, _basicPeriod, new[]
			{ (true, "الاستوديو والساحة"), (true, "الباني وكل القطع"), (true, "كتيّبات البناء"),
			  (true, "دروس البرمجة الـ18"), (false, "الجويستك للروبوت الحقيقي"), (false, "حكايات BrickTales") },
			Ui.Res("Ink"), Colors.White, cur.IsActive && cur.Tier == SubscriptionTier.Basic,
			() => HasStore ? BuyAsync(false) : OrderCodeAsync(false)), 0, 0);
		row.Add(Plan("متقدم ★", LegoPalette.Yellow, Ui.Res("Ink"), _advPrice, _advPeriod, new[]
			{ (true, "كل ما في الأساسي"), (true, "الجويستك للروبوت الحقيقي"), (true, "حكايات BrickTales كلها"),
			  (true, "قيادة الهب بالبلوتوث"), (true, "ميزات مستقبلية") },
			Ui.Res("Red"), Colors.White, cur.IsAdvanced,
			() => HasStore ? BuyAsync(true) : OrderCodeAsync(true)), 1, 0);
		_plans.Children.Add(row);
	}

	/// <summary>خانة خطة بهوية الليجو: قالب بلاستيك بطبعات فوق، لوحة داخلية بحافة.</summary>
	static View Plan(string name, Color plastic, Color ink, Microsoft.Maui.Controls.Label price, Microsoft.Maui.Controls.Label period,
		(bool ok, string text)[] features, Color ctaBg, Color ctaFg, bool current, Func<Task> buy)
	{
		// Plan changes the colour of the shared labels on every call, so each card's price follows
		// that card's ink colour.
		price.TextColor = ink; period.TextColor = ink;
		var feats = new VerticalStackLayout { Spacing = 6 };
		// Included features get a check glyph at full opacity, and excluded ones a cross dimmed to
		// 0.45, with text dimmed to 0.5.
		foreach (var (ok, t) in features)
		{
			var r = new Grid { ColumnDefinitions = { new ColumnDefinition(new GridLength(18)), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 4 };
			r.Add(new Microsoft.Maui.Controls.Label { Text = ok ? "\uf00c" : "\uf00d", FontFamily = "FA", FontSize = 11,
				TextColor = ink, Opacity = ok ? 1 : .45, VerticalOptions = LayoutOptions.Center }, 0, 0);
			r.Add(new Microsoft.Maui.Controls.Label { Text = t, FontSize = 12, TextColor = ink, Opacity = ok ? 1 : .5, LineBreakMode = LineBreakMode.WordWrap },
				1, 0);
			feats.Children.Add(r);
		}
		// طبعة/حبّة فوق بطاقة الخطة
		var nameChip = new Border
		{
			StrokeThickness = 0, BackgroundColor = Colors.Black.WithAlpha(.18f),
			Padding = new Thickness(12, 3), HorizontalOptions = LayoutOptions.Center,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
			Content = new Microsoft.Maui.Controls.Label { Text = name, FontFamily = "TajawalBold", FontSize = 13, TextColor = ink }
		};
		var inner = new VerticalStackLayout
		{
			Padding = new Thickness(12, 14), Spacing = 10,
			Children =
			{
				nameChip,
				new VerticalStackLayout { Spacing = 0, Children = { price, period } },
				new BoxView { HeightRequest = 1, Color = ink, Opacity = .25 },
				feats,
				current ? Ui.Brick("باقتك الحالية ✓", null, Colors.Black.WithAlpha(.2f), ink, null, height: 42, fontSize: 14)
						: Ui.Brick(HasStore ? "اشترك الآن" : "اطلب كود التفعيل", null, ctaBg, ctaFg, buy, height: 42, fontSize: 15)
			}
		};
		var panel = new Border
		{
			StrokeThickness = 0, BackgroundColor = plastic,
			StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 6 },
			Content = inner
		};
		// أنبوبة فوق الخانة
		var nubs = new GraphicsView { Drawable = new Canvas.StudStripDrawable(plastic, 4), HeightRequest = 10,
			Margin = new Thickness(14, 0), InputTransparent = true };
		// The 10-unit first row matches the stud strip's HeightRequest, so the strip sits directly
		// on top of the coloured panel.
		var g = new Grid { RowDefinitions = { new RowDefinition(new GridLength(10)), new RowDefinition(GridLength.Star) } };
		g.Add(nubs, 0, 0);
		g.Add(panel, 0, 1);
		return g;
	}

	/// <summary>
	/// Only colours and texts change here; the cards are not rebuilt because they hold the same
	/// label instances.
	/// </summary>
	void SetYearly(bool yearly)
	{
		_yearly = yearly;
		// الزر الفعّال أصفر، والخامل بلون الركائز
		_monthly.BackgroundColor = yearly ? Ui.Res("PlateStud") : LegoPalette.Yellow;
		_yearlyBtn.BackgroundColor = yearly ? LegoPalette.Yellow : Ui.Res("PlateStud");
		Recolor(_monthly, yearly ? Colors.White : Ui.Res("Ink"));
		Recolor(_yearlyBtn, yearly ? Ui.Res("Ink") : Colors.White);
		// Prices are fixed display strings in this code, e.g. yearly shows 550 for basic and
		// 999.99 for advanced.
		_basicPrice.Text = yearly ? "550 ج" : "49.99 ج";
		_advPrice.Text = yearly ? "999.99 ج" : "99.99 ج";
		_basicPeriod.Text = _advPeriod.Text = yearly ? "/سنة" : "/شهر";
		_renewal.Text = "• يتجدد الاشتراك تلقائياً كل " + (yearly ? "سنة" : "شهر") + " بنفس السعر ما لم يتم الإلغاء قبل 24 ساعة من موعد التجديد.";
	}

	static void Recolor(Border b, Color c)
	{
		// Only labels that are direct children of the border's Layout content are recoloured;
		// content of any other kind is left unchanged.
		if (b.Content is Layout l)
			foreach (var child in l)
				if (child is Microsoft.Maui.Controls.Label lb) lb.TextColor = c;
	}

	async Task BuyAsync(bool advanced)
	{
		// The product id is picked from the tier and the billing period selected at tap time,
		// giving four ids, for example advanced plus yearly gives melrevan_advanced_yearly.
		string product = advanced
			? (_yearly ? "melrevan_advanced_yearly" : "melrevan_advanced_monthly")
			: (_yearly ? "melrevan_basic_yearly" : "melrevan_basic_monthly");
		// The spinner shows while the purchase runs. On success an alert is awaited before
		// CloseAsync; on failure the returned message goes to the status label.
		SetBusy(true);
		var (ok, msg) = await _sub.PurchaseAsync(product);
		SetBusy(false);
		if (ok) { await DisplayAlertAsync("مبروك!", "تم تفعيل اشتراكك بنجاح", "ابدأ"); await CloseAsync(); }
		else ShowStatus(msg);
	}

	async Task OnRestoreAsync()
	{
		SetBusy(true);
		// Same flow as BuyAsync, except the success alert shows the message returned by the
		// service.
		var (ok, msg) = await _sub.RestorePurchasesAsync();
		SetBusy(false);
		if (ok) { await DisplayAlertAsync("تم", msg, "حسناً"); await CloseAsync(); }
		else ShowStatus(msg);
	}

	/// <summary>يفتح شاشة إدخال كود التفعيل.</summary>
	async Task OnPromoAsync() => await Navigation.PushModalAsync(new PromoCodePage());

	protected override async void OnAppearing()
	{
		base.OnAppearing();
		// Portrait here is paired with Release in OnDisappearing for the same page instance.
		Remote.Services.ScreenMode.Portrait(this);
		BuildPlans();
		// Outside manage mode, an already active subscription dismisses the paywall, for example
		// when it reappears after the code page with an active subscription.
		if (!_manage && _sub.Current.IsActive) await CloseAsync();
	}

	protected override void OnDisappearing()
	{
		base.OnDisappearing();
		Remote.Services.ScreenMode.Release(this);
	}

	protected override bool OnBackButtonPressed()
	{
		// The task is discarded on purpose; returning true stops the default back navigation, so
		// back acts exactly like the close button.
		_ = OnCloseAsync();
		return true; // يُعالَج الرجوع كزر «إغلاق»
	}

	/// <summary>
	/// «إغلاق»: في شاشة الإدارة أو مع اشتراك فعّال = إغلاق الشاشة، وإلا خروج من التطبيق.
	/// </summary>
	async Task OnCloseAsync()
	{
		// Manage mode or an active subscription only closes the page; otherwise the user has no
		// access and the app quits.
		if (_manage || _sub.Current.IsActive) await CloseAsync();
		else ExitApp();
	}

	/// <summary>يخرج من التطبيق.</summary>
	static void ExitApp()
	{
		// The null-conditional call does nothing when there is no current application.
		Application.Current?.Quit();
	}

	/// <summary>يغلق الشاشة إن كانت أعلى المودال فقط، ومحميّ من الاستدعاء المتزامن
	/// (زر إغلاق + استعادة مشتريات تنتهي بعده).</summary>
	async Task CloseAsync()
	{
		// A second call while the first is still popping returns at once; finally resets the flag
		// even if the pop throws.
		if (_closing) return;
		_closing = true;
		try
		{
			var stack = Navigation.ModalStack;
			// Pops only when this page is the topmost modal, so a page pushed above it, such as
			// the code page, is never popped by mistake; an InvalidOperationException from the pop
			// is swallowed.
			if (stack.Count > 0 && ReferenceEquals(stack[^1], this))
				await Navigation.PopModalAsync();
		}
		catch (InvalidOperationException) { }
		finally { _closing = false; }
	}

	void SetBusy(bool busy)
	{
		// The chained assignment sets IsRunning and IsVisible together, and hiding the status
		// clears any earlier error when a new action starts.
		_busy.IsVisible = _busy.IsRunning = busy;
		_status.IsVisible = false;
	}

	void ShowStatus(string msg)
	{
		_status.Text = msg;
		_status.IsVisible = true;
	}
}
