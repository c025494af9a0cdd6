/*
 * Groups optional share settings (access right, access level and expiration) with a stream-ID flag
 * and an item version ID into one value.
 */
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

public struct LinkComparisonParameters
{
	public ShareAccessRightType? AccessRightType { get; set; }

	public ShareAccessLevel? AccessLevel { get; set; }

	public DateTime? ShareExpiration { get; set; }

	public bool UseStreamIds { get; set; }

	public string? ItemVersionId { get; set; }
}
