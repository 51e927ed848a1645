using Android.OS;
using Android.Support.V4.View;
using Android.Support.V7.App;
using Android.Widget;
using Schedules.Adapters;
using Schedules.DataServices;
using Schedules.Fragments;

namespace Schedules.Activities
{
    /// <summary>
    /// Introduction pages shown over MainActivity on a first launch. Skipping or going through
    /// all pages stores the result, so the pages are not shown again.
    /// </summary>
    [Android.App.Activity(Label = "@string/app_name")]
    public class OnboardingActivity : AppCompatActivity
    {
        private ViewPager pager;
        private OnboardingAdapter adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_onboarding);

            pager = FindViewById<ViewPager>(Resource.Id.pager);
            adapter = new OnboardingAdapter(SupportFragmentManager,
                new OnboardingFragment(Resource.String.onboarding_title_1, Resource.String.onboarding_message_1, Resource.Drawable.onboarding_1),
                new OnboardingFragment(Resource.String.onboarding_title_2, Resource.String.onboarding_message_2, Resource.Drawable.onboarding_2),
                new OnboardingFragment(Resource.String.onboarding_title_3, Resource.String.onboarding_message_3, Resource.Drawable.onboarding_3));
            pager.Adapter = adapter;

            FindViewById<Button>(Resource.Id.skip).Click += (s, e) => Close(OfflineDataService.OnboardingResult.Skipped);

            // Next turns the page; on the last page it ends the onboarding.
            FindViewById<Button>(Resource.Id.next).Click += (s, e) =>
            {
                if (pager.CurrentItem < adapter.Count - 1)
                    pager.CurrentItem = pager.CurrentItem + 1;
                else
                    Close(OfflineDataService.OnboardingResult.Finished);
            };
        }

        private void Close(OfflineDataService.OnboardingResult result)
        {
            OfflineDataService.SetOnboardingResult(this, result);
            Finish();
        }
    }
}
