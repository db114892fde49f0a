/*
 * Static Avalonia value converters that turn drive-site view-model values into UI values: a health
 * state into a green or amber brush, a body kind into per-kind booleans, and the selected site
 * into whether auto-integrate can be enabled.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using MELRAVAN.ViewModel;

namespace MELRAVAN.Avalonia.View.UserControls
{
	internal static class UnasSmbBoxConverters
	{
		/// <summary>
		/// Any state other than Healthy maps to amber. The lambda reads Healthy and Amber only when
		/// a binding converts, so their initialisation after this field does no harm.
		/// </summary>
		public static readonly IValueConverter HealthStateToBrush = new FuncValueConverter<DriveSiteHealthState, IBrush>(
			state => state == DriveSiteHealthState.Healthy ? Healthy : Amber);

		private static readonly IBrush Healthy = new ImmutableSolidColorBrush(Color.FromRgb(33, 181, 50));
		private static readonly IBrush Amber = new ImmutableSolidColorBrush(Color.FromRgb(245, 165, 36));

		public static readonly IValueConverter IsBodyKindOff =
			new FuncValueConverter<DriveSiteBodyKind, bool>(k => k == DriveSiteBodyKind.Off);

		public static readonly IValueConverter IsBodyKindMounting =
			new FuncValueConverter<DriveSiteBodyKind, bool>(k => k == DriveSiteBodyKind.Mounting);

		public static readonly IValueConverter IsBodyKindLanUnreachable =
			new FuncValueConverter<DriveSiteBodyKind, bool>(k => k ==
				DriveSiteBodyKind.LanUnreachable);

		public static readonly IValueConverter IsBodyKindDependencyMissing =
			new FuncValueConverter<DriveSiteBodyKind, bool>(k => k ==
				DriveSiteBodyKind.DependencyMissing);

		/// <summary>
		/// True for every kind except Empty, including Off, Mounting and the other flagged kinds.
		/// </summary>
		public static readonly IValueConverter IsBodyKindNotEmpty =
			new FuncValueConverter<DriveSiteBodyKind, bool>(k => k !=
				DriveSiteBodyKind.Empty);

		/// <summary>
		/// With no site selected, s is null and the result is false.
		/// </summary>
		public static readonly IValueConverter SelectedSiteCanEnableAutoIntegrate =
			new FuncValueConverter<DriveSiteVm, bool>(s => s?.CanEnableAutoIntegrate ?? false);
	}
}
