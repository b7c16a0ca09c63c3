using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Dortebex.AncientBookRestoration.Services;

/// <summary>
/// 已启动实例与后续启动进程之间的单字节激活桥梁。
/// </summary>
internal static class ActivationBridge {
	/// <summary>
	/// 运行期单实例的平台无关命名管道名称。
	/// </summary>
	internal const string PipeName = "Dortebex.AncientBookRestoration.Activate.V1";

	/// <summary>
	/// 向最多12个、每个150毫秒的激活通道尝试中的第一个建立成功的实例发送一个通知字节。
	/// </summary>
	/// <param name="clean">
	/// <see langword="true"/> 以<c>2</c>发送剔除游离点请求；
	/// <see langword="false"/> 以<c>1</c>发送替换字请求。
	/// </param>
	/// <param name="pipeName">
	/// 要通知的单实例管道名称；为<see langword="null"/>时使用<see cref="PipeName"/>。
	/// </param>
	/// <returns>
	/// 若通知已写入则返回<c>true</c>；若12次150毫秒的连接尝试均无实例
	/// 响应则返回<c>false</c>。
	/// </returns>
	internal static bool NotifyExisting(bool clean = false, string? pipeName = null) {
		// Worst case waits about 12 × (150 + 80) ms, roughly 2.8 seconds, before giving up.
		for (int attempt = 0; attempt < 12; attempt++) {
			try {
				using NamedPipeClientStream client = new(
					".", pipeName ?? PipeName, PipeDirection.Out);
				// A timeout here means no running copy accepted the pipe within 150 ms, so the
				// loop pauses and retries.
				client.Connect(150);
				client.WriteByte(clean ? (byte)2 : (byte)1);
				client.Flush();
				return true;
			} catch (TimeoutException) {
				// An IOException, such as a busy or broken pipe, gets the same 80 ms pause before
				// the next try.
				Thread.Sleep(80);
			} catch (IOException) {
				Thread.Sleep(80);
			}
		}

		return false;
	}
}
