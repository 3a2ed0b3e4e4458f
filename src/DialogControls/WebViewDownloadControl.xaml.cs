/*
 * Dialog that starts downloading a file from a fixed URL to the given path as soon as it is
 * constructed, shows progress, and then closes itself. The download runs on a background thread
 * through WebClient events, and each event hops to the UI thread with Dispatcher.Invoke before
 * touching controls. An error shows its message and reveals the cancel button, while success waits
 * one second and closes the hosting dialog.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    public partial class WebViewDownloadControl : UserControl
    {
        // 팝업 생성시 실행 파일 다운로드 실행
        private void FileDownload(string download_url, string file_path)
        {
            // IsBackground means this thread does not keep the process alive when the application
            // exits.
            new Thread(new ThreadStart(() =>
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (sender, e) =>
                    {
                        // 다운로드 중 ( 퍼센트 처리 )
                        Dispatcher.Invoke(() =>
                        {
                            // ProgressPercentage runs from 0 to 100, e.g. 512 KB received of 1 MB
                            // gives 50.
                            DownProgress.Value = e.ProgressPercentage;
                        });
                    };

                    // Runs when the download ends by error, cancellation or success; a cancelled
                    // download falls through both branches and leaves the dialog unchanged.
                    client.DownloadFileCompleted += (sender, e) =>
                    {
                        // 다운로드 끊김
                        if (e.Error != null)
                        {
                            Dispatcher.Invoke(() =>
                            {
                                DownMessage.Text = "Error : " + e.Error.Message;
                                CancelBtn.Visibility = Visibility.Visible;
                            });

                            // Returning here skips the completion branch, so a failed download
                            // never closes the dialog.
                            return;
                        }

                        // 다운로드 완료
                        if (!e.Cancelled)
                        {
                            // The cast to Action lets the async lambda be passed to Invoke; Invoke
                            // returns at the first await, and the close runs on the UI thread
                            // after the delay.
                            Dispatcher.Invoke((Action)(async () =>
                            {
                                DownMessage.Text = "다운로드를 완료하였습니다.";
                                await Task.Delay(1000);

                                // 1초후 팝업창 지우기
                                DialogHost.CloseDialogCommand.Execute(true, null);
                            }));
                        }
                    };

                    // Only failures raised while starting the download land in these handlers,
                    // such as a malformed address from new Uri; failures during the transfer
                    // arrive through DownloadFileCompleted.
                    try
                    {
                        // 파일 다운로드
                        client.DownloadFileAsync(new Uri(download_url), file_path);
                    }
                    // 404 등 웹서버 에러
                    catch (WebException we)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            DownMessage.Text = "Error : " + we.Message;
                            CancelBtn.Visibility = Visibility.Visible;
                            Global.log.Information(we.ToString());
                        });
                    }
                    // 네트워크 에러
                    catch (Exception ex)
                    {
                        Dispatcher.Invoke(() =>
                        {
                            DownMessage.Text = "Error : " + ex.Message;
                            CancelBtn.Visibility = Visibility.Visible;
                            Global.log.Information(ex.ToString());
                        });
                    }
                }
            })) { IsBackground = true }.Start();
        }
        public WebViewDownloadControl(string title, string file_path)
        {
            InitializeComponent();            
            Title.Text = title;
            // The URL is fixed here; only the title and the destination path come from the caller.
            string download_url = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";
            FileDownload(download_url, file_path);
        }
    }
}
