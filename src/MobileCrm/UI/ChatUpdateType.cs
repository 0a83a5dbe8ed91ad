/*
 * Chat update kinds; Message and UserMessage are aliases of NewPost, all value 0.
 */
namespace MobileCrm.UI
{
	public enum ChatUpdateType
	{
		NewPost,
		UserInfo,
		ChannelChangeRequested,
		Message = NewPost,
		UserMessage = NewPost
	}
}
