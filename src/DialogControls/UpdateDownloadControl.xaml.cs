using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows;
using System.Windows.Controls;

#pragma warning disable CS1591
#pragma warning disable CS1573

namespace ZenteTia.DialogControls
{
    /// <summary>
    /// 프로그램 업데이트: 설치 파일을 받아 args 로 실행하고 프로그램을 끝낸다.
    /// 오류가 나면 메시지와 취소 버튼을 보여준다.
    /// </summary>
    public partial class UpdateDownloadControl : UserControl
    {
        // 팝업 생성시 설치 파일 다운로드 실행
        private void FileDownload(string download_url, string file_path, string args)
        {
            WebClient client = new WebClient();

            // 다운로드 중 ( 퍼센트 처리 ), UI 스레드에서 시작했으므로 이벤트도 UI 스레드로 온다
            client.DownloadProgressChanged += (sender, e) =>
            {
                DownProgress.Value = e.ProgressPercentage;
            };

            client.DownloadFileCompleted += (sender, e) =>
            {
                client.Dispose();

                // 다운로드 끊김
                if (e.Error != null)
                {
                    ShowError(e.Error);
                    return;
                }

                // 다운로드 완료: 설치 파일 실행 후 종료
                if (!e.Cancelled)
                {
                    DownMessage.Text = "다운로드를 완료하였습니다. 설치를 시작합니다.";
                    try
                    {
                        Process.Start(file_path, args);
                        Application.Current.Shutdown();
                    }
                    catch (Exception ex)
                    {
                        ShowError(ex);
                    }
                }
            };

            // 시작할 때 나는 오류 (잘못된 주소 등)
            try
            {
                client.DownloadFileAsync(new Uri(download_url), file_path);
            }
            catch (Exception ex)
            {
                client.Dispose();
                ShowError(ex);
            }
        }

        private void ShowError(Exception ex)
        {
            DownMessage.Text = "Error : " + ex.Message;
            CancelBtn.Visibility = Visibility.Visible;
            Global.log.Information(ex.ToString());
        }

        public UpdateDownloadControl(string title, string download_url, string args)
        {
            InitializeComponent();
            Title.Text = title;
            string file_path = Path.GetTempPath() + "ZenteTiaInstall.exe";
            FileDownload(download_url, file_path, args);
        }
    }
}
