/*
 * Shares text through the MAUI system share sheet. Cancellation is checked only before the request
 * and throws instead of returning false.
 */
using SeltaRel.Core.Services;

using DataTransfer = Microsoft.Maui.ApplicationModel.DataTransfer;

namespace SeltaRel.App.Services;

/// <summary>
/// <see cref="IShareService"/> 默认实现：系统分享面板。把 URL 追加进正文
/// 以便某些聚合目标（邮件、笔记）能保留它。出现异常时统一
/// 返回 false。
/// </summary>
public sealed class MauiShareService : IShareService
{
	public bool IsSupported => true;

	public async Task<bool> ShareAsync(
		string title,
		string text,
		string? url,
		CancellationToken cancellationToken = default)
	{
		cancellationToken.ThrowIfCancellationRequested();
		try
		{
			// A non-blank URL goes on a new line, so text "Hi" with URL "x" becomes "Hi\nx". Trim
			// drops the leading newline when the text is empty.
			var bodyText = string.IsNullOrWhiteSpace(url) ? text : $"{text}\n{url}".Trim();
			await DataTransfer.Share.Default.RequestAsync(new DataTransfer.ShareTextRequest
			{
				Title = title,
				Text = bodyText,
			});
			return true;
		}
		catch (Exception)
		{
			return false;
		}
	}
}
