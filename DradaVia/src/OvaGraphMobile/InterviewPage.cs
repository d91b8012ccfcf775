using System;
using Xamarin.Forms;

namespace DradaVia.OvaGraphMobile
{
    public class InterviewPage : ContentPage
{
    /// <summary>
    /// Hides the base Content so only this class can replace the view; callers go through the
    /// constructor or AnimateNextStep.
    /// </summary>
    new public View Content
    {
        get { return base.Content; }
        private set { base.Content = value; }
    }

    public InterviewPage(ContentView initialView = null)
    {
        // If we have an initial content view, setup the shared view before
        // the OnAppearing even is dispatched
        if (initialView != null)
        {
            Content = initialView;
        }
    }

    /// <summary>
    /// Fades the current view to 0 over 250 ms, swaps in the step view, then fades it to 1 over 250
    /// ms. The awaits keep the swap from happening before the fade-out ends; with no Content yet
    /// there is nothing to fade out.
    /// </summary>
    public async void AnimateNextStep(View stepView)
    {
        // Fade out the existing control
        if (Content != null)
            await Content.FadeTo(0, 250);

        // Replace the Content, starting transparent so that it fades in
        stepView.Opacity = 0;
        Content = stepView;

        // Fade the new control in
        await Content.FadeTo(1, 250);
    }
}
}
