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
		private int title => Arguments.GetInt(nameof(title));
		private int message => Arguments.GetInt(nameof(message));
		private int image => Arguments.GetInt(nameof(image));

		/// <summary>
		/// The system recreates a page through this constructor and hands it its arguments again.
		/// </summary>
		public OnboardingFragment()
		{
		}

		/// <summary>
		/// The ids are kept in the arguments, so a page recreated by the system still has them.
		/// </summary>
		public OnboardingFragment(int title, int message, int image)
		{
			Arguments = new Bundle();
			Arguments.PutInt(nameof(title), title);
			Arguments.PutInt(nameof(message), message);
			Arguments.PutInt(nameof(image), image);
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
