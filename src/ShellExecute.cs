/*
 * Runs an external program with a hidden window and redirected streams, and collects its stdout
 * and stderr lines as they arrive. If the program exits with code zero, the combined text is
 * returned. ExecuteCommandline stores the connection id and output window in instance fields
 * before each run, and SendOutputToBrowser reads them from there, so calls on one instance share
 * that state. A run longer than the timeout is killed and ends in an exception. A nonzero exit
 * throws ShellExecuteException, which carries the exit code and the stderr text on its own.
 */
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.Serialization;

public class ShellExecute : IDisposable
{
    private int elapsedTime;
    private bool eventHandled;
    private string connectionId = "";
    private OutputWindowEnum outputWindow = OutputWindowEnum.None;

    private void SendOutputToBrowser(string message)
    {

        switch (outputWindow)
        {
            case OutputWindowEnum.None:
                break;
            case OutputWindowEnum.Build:
                break;
            case OutputWindowEnum.BuildOrder:
                break;
            case OutputWindowEnum.Debug:
                break;
            case OutputWindowEnum.Output:
                break;
            case OutputWindowEnum.SourceControl:
                break;
        }
    }

	/// <summary>
	/// The returned text holds both streams in the order the handlers appended them, each line
	/// followed by a newline.
	/// </summary>
	public string ExecuteCommandline(string sFileName, string sArguments, string connectionId = "", OutputWindowEnum outputWindow = OutputWindowEnum.None)
	{
        this.connectionId = connectionId;
        this.outputWindow = outputWindow;
		var outputStringBuilder = new System.Text.StringBuilder();
		var errorStringBuilder = new System.Text.StringBuilder();

		using (Process process = new Process())
		{
			// Milliseconds, so 900000 is 15 minutes.
			var timeout = 900000;
			// Run the external process & wait for it to finish
			try
			{
				SendOutputToBrowser("Executing shell:");
				SendOutputToBrowser(sFileName + " " + sArguments);

				// Process allows stream redirection only when UseShellExecute is false.
				process.StartInfo.UseShellExecute = false;
				process.StartInfo.FileName = sFileName;
				process.StartInfo.Arguments = sArguments;
				process.StartInfo.RedirectStandardError = true;
				process.StartInfo.RedirectStandardOutput = true;
				process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
				process.StartInfo.CreateNoWindow = true;

				process.EnableRaisingEvents = false;
				// eventArgs.Data is null when the stream ends, and AppendLine(null) adds only a
				// newline, so each stream contributes one empty line at the end.
				process.OutputDataReceived += (sender, eventArgs) => { 
                    SendOutputToBrowser(eventArgs.Data); 
                    lock (outputStringBuilder) outputStringBuilder.AppendLine(eventArgs.Data); 
                };
				// Stderr lines go to both builders, so the returned text includes them while
				// errorStringBuilder keeps them alone. The two streams' events come on different threads, so
				// both handlers lock outputStringBuilder.
				process.ErrorDataReceived += (sender, eventArgs) => { 
                    SendOutputToBrowser(eventArgs.Data); 
                    lock (outputStringBuilder) outputStringBuilder.AppendLine(eventArgs.Data); 
                    errorStringBuilder.AppendLine(eventArgs.Data); 
                };
				process.Start();
				// Both streams are read asynchronously after Start, so a full pipe on one stream
				// cannot block the child while the other is being waited on.
				process.BeginOutputReadLine();
				process.BeginErrorReadLine();
				var ProcessCompleted = process.WaitForExit(timeout);
				if (!ProcessCompleted) {
					process.Kill();
					// This exception holds the output gathered so far and is caught by the general
					// clause below.
					throw new System.Exception("ERROR: Process took too long to finish: " + outputStringBuilder.ToString());
				}
				// WaitForExit(timeout) may return before the asynchronous readers have taken all output.
				process.WaitForExit();
				if (process.ExitCode != 0)
				{
					var message = outputStringBuilder.ToString();
					// The message carries the combined output, while the third argument passes
					// stderr alone.
					throw new ShellExecuteException("Process exited with non-zero exit code of: " + process.ExitCode + System.Environment.NewLine + ", " + message, process.ExitCode, errorStringBuilder.ToString());
				}
			}
            catch (ShellExecuteException ex)
            {
                // This clause comes before the general one, so nonzero-exit failures stay
                // ShellExecuteException; every other error, including the timeout, becomes a plain
                // Exception with only the message.
                throw new ShellExecuteException(ex.Message, ex.ExitCode, ex.Errors);
            }
			catch (Exception ex)
			{
				throw new Exception(ex.Message);
			}
			finally
			{
			    process.Close();
			}
		}

		return outputStringBuilder.ToString();
	}

	private void Process_Exited(object sender, EventArgs e)
	{
		eventHandled = true;
	}

	#region IDisposable Support
	public void Dispose()
	{
	}
	#endregion

	/// <summary>
	/// Because None is -1, Build is 0 and SourceControl is 4.
	/// </summary>
	public enum OutputWindowEnum
	{
		None = -1,
		Build,
		BuildOrder,
		Debug,
		Output,
		SourceControl
	}

    /// <summary>
    /// Errors holds only stderr text, while Message holds the combined output.
    /// </summary>
    [Serializable]
    public class ShellExecuteException : Exception
    {
        public int ExitCode { get; set; }
        public string Errors { get; set; }

        public ShellExecuteException()
        {
        }

        public ShellExecuteException(string message, int exitCode, string errors) : base(message)
        {
            this.ExitCode = exitCode;
            this.Errors = errors;
        }

        public ShellExecuteException(string message, int exitCode, string errors, Exception innerException) : base(message, innerException)
        {
            this.ExitCode = exitCode;
            this.Errors = errors;
        }

        protected ShellExecuteException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
