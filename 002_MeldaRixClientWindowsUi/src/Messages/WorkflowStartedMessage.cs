/*
 * Immutable message pairing a started workflow with the URI for viewing it, both set in the
 * constructor.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class WorkflowStartedMessage
    {
        public Workflow Workflow { get; }

        public Uri ViewLink { get; }

        public WorkflowStartedMessage(Workflow workflow, Uri viewLink)
        {
            Workflow = workflow;
            ViewLink = viewLink;
        }
    }
}
