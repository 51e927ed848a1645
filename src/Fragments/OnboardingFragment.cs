using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Schedules.Activities;
using Schedules.DataServices;
using Android.Support.V4.App;
using Android.Graphics;
using Java.IO;

namespace Schedules.Fragments
{
	/// <summary>
	/// One introduction page built from a title string, a message string and an image resource id.
	/// </summary>
	public class OnboardingFragment : Android.Support.V4.App.Fragment
	{
		private readonly int title;
		private readonly int message;
		private readonly int image;

		/// <summary>
		/// The ids are held only in fields, not in arguments, so a page recreated by the system
		/// through a parameterless constructor would not have them.
		/// </summary>
		public OnboardingFragment(int title, int message, int image)
		{
			this.title = title;
			this.message = message;
			this.image = image;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			var view = inflater.Inflate(Resource.Layout.onboarding, container, false);

			view.FindViewById<TextView>(Resource.Id.title).SetText(title);
			view.FindViewById<TextView>(Resource.Id.message).SetText(message);
			view.FindViewById<ImageView>(Resource.Id.image).SetImageResource(image);

			return view;
		}
	}
}
